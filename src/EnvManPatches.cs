namespace FreyrsPrayPal
{
  using HarmonyLib;
  using UnityEngine;

  [HarmonyPatch(typeof(EnvMan))]
  static class EnvManPatches
  {
    // The weather of a running raid, else of a persistent event, if any.
    public static string GetEventWeather()
    {
      // The raid weather wins whenever it is non-empty. An empty string counts the same as none.
      var raid = RandEventSystem.instance.GetEnvOverride();
      return !string.IsNullOrEmpty(raid) ? raid : PersistentEventSystem.instance.GetEnvironmentOverride();
    }

    // Outdoors and outside environment zones, an active idol near the local
    // player decides the weather. The Env console command, intros and raids
    // keep their own weather; event weather is applied instead of the idol's.
    [HarmonyPrefix]
    [HarmonyPatch(nameof(EnvMan.GetEnvironmentOverride))]
    static bool GetEnvironmentOverride(EnvMan __instance, ref string __result)
    {
      var player = Player.m_localPlayer;
      // Returning true runs the game's own override. Interiors and environment zones always keep
      // their own weather.
      if (!player || player.InInterior() || !string.IsNullOrEmpty(EnvZone.GetEnvironment()))
      {
        return true;
      }
      var prayPal = PrayPal.GetActiveAt(player.transform.position);
      if (prayPal == null)
      {
        Log("Resetting env to normal scheduled biome weather");
        return true;
      }
      // The console command is checked only after an idol is found, so the command still takes
      // precedence near an idol.
      if (!string.IsNullOrEmpty(__instance.m_debugEnv))
      {
        Log("Env command weather \"" + __instance.m_debugEnv + "\" overrides PrayPal");
        return true;
      }
      // A raid or an intro lets the original method run, so the game applies the raid's weather
      // itself.
      var raid = RandEventSystem.instance.GetEnvOverride();
      if (player.InIntro() || !string.IsNullOrEmpty(raid))
      {
        Log("Intro or raid weather \"" + raid + "\" overrides PrayPal");
        return true;
      }
      var env = PersistentEventSystem.instance.GetEnvironmentOverride();
      if (!string.IsNullOrEmpty(env))
      {
        Log("Event weather \"" + env + "\" overrides PrayPal");
        // This patch returns the persistent event's weather directly and skips the original
        // method.
        __result = env;
        return false;
      }
      __result = prayPal.CurrentWeather();
      Log(prayPal.InMood ? "Setting Angry-Weather \"" + __result + "\"" : "Setting Paid Weather \"" + __result + "\"");
      return false;
    }

    /// <summary>
    /// Holds the last logged message, so repeated identical messages are written only once per
    /// change.
    /// </summary>
    private static string s_lastLog;

    // Called over and over, so log changes only.
    private static void Log(string message)
    {
      if (message != s_lastLog)
      {
        s_lastLog = message;
        Jotunn.Logger.LogInfo(message);
      }
    }
  }
}
