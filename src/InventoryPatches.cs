namespace FreyrsPrayPal
{
  using HarmonyLib;
  using System;

  // Keep the offering bowl to offerings: other items can't be put in it,
  // and non-offerings in it don't count.
  [HarmonyPatch]
  static class InventoryPatches
  {
    [HarmonyPrefix]
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    static bool DropItem(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
    {
      var inventory = __instance.GetInventory();
      // onItem is the item already in the target slot. If the drop goes ahead, that item gets
      // swapped back into the source inventory.
      var onItem = inventory.GetItemAt(pos.x, pos.y);
      // Into the bowl: offerings only. Out of the bowl onto another item:
      // refused if that item would be swapped into the bowl and is no
      // offering.
      if (PrayPal.IsBowl(inventory) && !PrayPal.IsAcceptedOffering(item)
        || PrayPal.IsBowl(fromInventory) && onItem != null && onItem != item && !PrayPal.IsAcceptedOffering(onItem))
      {
        __result = false;
        // This reports failure and skips the original method, so nothing moves.
        return false;
      }
      return true;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.ContainsItemByName))]
    static void ContainsItemByName(Inventory __instance, string name, ref bool __result)
    {
      // Only a positive result is rechecked, so a bowl can never report an item it lacks.
      if (__result && PrayPal.IsBowl(__instance))
      {
        // Find takes the first item with that name. Its offering check decides the result for
        // every stack of that name.
        var item = __instance.GetAllItems().Find(entry => entry.m_shared.m_name == name);
        __result = PrayPal.IsAcceptedOffering(item);
      }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    static bool MoveItemToThis(Inventory __instance, ItemDrop.ItemData item)
    {
      // Returning false skips the move, so a non-offering stays in its source inventory.
      return !PrayPal.IsBowl(__instance) || PrayPal.IsAcceptedOffering(item);
    }
  }
}
