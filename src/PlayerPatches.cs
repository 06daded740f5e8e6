namespace FreyrsPrayPal
{
  using HarmonyLib;

  [HarmonyPatch(typeof(Player))]
  static class PlayerPatches
  {
    // The idol may refuse being torn down.
    [HarmonyPostfix]
    [HarmonyPatch(nameof(Player.CheckCanRemovePiece))]
    static void CheckCanRemovePiece(Player __instance, Piece piece, ref bool __result)
    {
      var prayPal = piece.GetComponent<PrayPal>();
      // Requiring s_removing keeps other callers of this check from showing the refusal or
      // blocking anything.
      if (s_removing && __result && prayPal && prayPal.RefusesRemoval())
      {
        prayPal.Say("$msg_praypal_noremove");
        __result = false;
      }
    }

    // Set only while the player is actually removing a piece.
    static bool s_removing;

    [HarmonyPrefix]
    [HarmonyPatch(nameof(Player.RemovePiece))]
    static void RemovePiecePrefix()
    {
      s_removing = true;
    }

    /// <summary>
    /// A finalizer runs even if RemovePiece throws, so the flag can never stay set.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(nameof(Player.RemovePiece))]
    static void RemovePieceFinalizer()
    {
      s_removing = false;
    }
  }
}
