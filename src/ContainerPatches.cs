namespace FreyrsPrayPal
{
  using HarmonyLib;
  using UnityEngine;

  // Adds the idol's status as an extra line to the container hover text.
  [HarmonyPatch(typeof(Container))]
  static class ContainerPatches
  {
    [HarmonyPostfix]
    [HarmonyPatch(nameof(Container.GetHoverText))]
    static void GetHoverText(Container __instance, ref string __result)
    {
      // A missing PrayPal compares false through Unity's bool operator, so ordinary containers
      // keep their hover text unchanged.
      var prayPal = __instance.GetComponent<PrayPal>();
      if (!prayPal)
      {
        return;
      }
      // Pray to open, not search.
      __result = __result.Replace(Localization.instance.Localize("$piece_container_open"), Localization.instance.Localize("$piece_praypal_pray"));
      var status = prayPal.GetStatusText();
      // A null status adds no line, which also avoids a trailing empty line.
      if (status == null)
      {
        return;
      }
      __result += "\n" + status;
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(Container.RPC_OpenResponse))]
    static void RPC_OpenResponse(Container __instance, bool granted)
    {
      var prayPal = __instance.GetComponent<PrayPal>();
      // Only answer a granted opening, and only when a local player exists to see the message.
      if (!granted || !prayPal || !Player.m_localPlayer)
      {
        return;
      }
      // Tell the player why the idol can't rule the weather here.
      if (!prayPal.HasInfluence)
      {
        // Influence is checked first, so a blocked idol without influence reports only the missing
        // influence.
        prayPal.Say("$msg_praypal_noinfluence");
      }
      else if (prayPal.IsBlocked())
      {
        prayPal.Say("$msg_praypal_taken");
      }
    }
  }
}
