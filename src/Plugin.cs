/*
 * Sets up the mod when BepInEx loads it: binds the two config entries, registers English and
 * German texts, applies every Harmony patch in the assembly and defers creating the idol and
 * carving prefabs until vanilla prefabs exist. The order inside Awake matters: Style must be bound
 * before AddLocalizations reads it. AddPrayPal then loads the asset bundle once and passes the
 * idol object returned by PrayPalPiece.Register to FreyrCarving.Register, which copies the idol's
 * wood material.
 */
namespace FreyrsPrayPal
{
  using BepInEx;
  using BepInEx.Configuration;
  using HarmonyLib;
  using Jotunn;
  using Jotunn.Entities;
  using Jotunn.Managers;
  using Jotunn.Utils;
  using System.Collections.Generic;

  /// <summary>
  /// Jotunn refuses to connect a client and server unless both run this mod with the same major and
  /// minor version.
  /// </summary>
  [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
  [BepInDependency("com.jotunn.jotunn", "2.27.1")]
  [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
  public sealed class Plugin : BaseUnityPlugin
  {
    /// <summary>
    /// Also used as the Harmony instance id when patching.
    /// </summary>
    public const string PluginGuid = "de.ixtafen.valheim.freyrspraypal";
    public const string PluginName = "Freyr's PrayPal";
    public const string PluginVersion = "0.2.0";
    private const string BundleName = "freyrspraypal";
    /// <summary>
    /// Marked admin-only in the configuration manager; the weather code reads it elsewhere.
    /// </summary>
    public static ConfigEntry<bool> FreezingMoodWeather;
    /// <summary>
    /// Read only once, during Awake, to choose texts, so a change applies after a restart.
    /// </summary>
    public static ConfigEntry<TextStyle> Style;

    public enum TextStyle
    {
      Wacky,
      Immersive
    }

    // The idol and the carving are added once vanilla prefabs are available.
    private void Awake()
    {
      // Must be bound before AddLocalizations runs, since that method reads Style.Value.
      FreezingMoodWeather = Config.Bind(
        "Weather",
        "FreezingMoodWeather",
        true,
        new ConfigDescription(
          "Freyr's mood may also bring freezing weather (snow, snow storm, twilight). Freezing drains health and can kill.",
          null,
          new ConfigurationManagerAttributes { IsAdminOnly = true }));
      Style = Config.Bind(
        "Texts",
        "Style",
        TextStyle.Wacky,
        "Wacky: playful texts, the piece is called Freyr's PrayPal. Immersive: lore-friendly texts, the piece is called Freyr's Idol. Takes effect after restarting the game.");
      // The translations are registered before any patch or prefab that shows these keys.
      AddLocalizations();
      // Deferred because registration clones and looks up vanilla prefabs such as Resin, Wood and
      // Greydwarf_Shaman, which do not exist yet during Awake.
      PrefabManager.OnVanillaPrefabsAvailable += AddPrayPal;
      new Harmony(PluginGuid).PatchAll();
    }

    private static void AddPrayPal()
    {
      // Unsubscribes first so the prefabs are registered only once, even if the event fires again.
      PrefabManager.OnVanillaPrefabsAvailable -= AddPrayPal;
      var bundle = AssetUtils.LoadAssetBundleFromResources(BundleName);
      // The idol is registered first because the carving takes its material from the idol's body
      // renderer.
      FreyrCarving.Register(bundle, PrayPalPiece.Register(bundle));
      // Passing false frees the bundle but keeps the loaded meshes, textures and prefabs that the
      // registered items still use.
      bundle.Unload(false);
    }

    // Registers the English and German texts in the configured style.
    private static void AddLocalizations()
    {
      // The English texts in the wacky style. The Immersive style overwrites only some keys and
      // keeps the rest wacky.
      var english = new Dictionary<string, string>
      {
        { "piece_praypal", PluginName },
        { "piece_praypal_description", "A small idol of Freyr. Make an offering, and he may grant you sunny skies." },
        { "piece_praypal_pray", "Make Offering" },
        { "item_freyrcarving", "Freyr Carving" },
        { "item_freyrcarving_description", "A fragment of a Freyr idol. Even the Greydwarfs could not extinguish its power." },
        { "msg_praypal_noinfluence", "Freyr has no power in these lands" },
        { "msg_praypal_unworthy", "Freyr mocks the offering" },
        { "msg_praypal_sunny_day", "Freyr is of sunny disposition today" },
        { "msg_praypal_sunny_days", "Freyr is of sunny disposition for another {0} days" },
        { "msg_praypal_disrespected", "Freyr is feeling disrespected today" },
        { "msg_praypal_wrath", "Freyr is furious today" },
        { "msg_praypal_inactive", "Freyr is tending to personal matters" },
        { "msg_praypal_taken", "Freyr is already weathering elsewhere" },
        { "msg_praypal_overpowered", "Freyr cannot wield his powers at this time" },
        { "msg_praypal_noremove", "Freyr is unimpressed by your tiny hammer" },
        { "msg_praypal_wrath_begins", "Freyr is raising a storm" },
        { "msg_praypal_busy", "Freyr is too busy to rage right now" }
      };
      // Holds the same keys as the English table, so each language has a text for every key.
      var german = new Dictionary<string, string>
      {
        { "piece_praypal", "Freyrs PrayPal" },
        { "piece_praypal_description", "Ein kleiner Götze Freyrs. Bring ein Opfer dar, und er schenkt dir vielleicht sonnigen Himmel." },
        { "piece_praypal_pray", "Opfer darbringen" },
        { "item_freyrcarving", "Freyr-Schnitzerei" },
        { "item_freyrcarving_description", "Ein Bruchstück eines Freyr-Idols. Nicht einmal die Greydwarfs konnten seine Macht auslöschen." },
        { "msg_praypal_noinfluence", "Freyr hat in diesen Landen keine Macht" },
        { "msg_praypal_unworthy", "Freyr verspottet die Opfergabe" },
        { "msg_praypal_sunny_day", "Freyr hat heute ein sonniges Gemüt" },
        { "msg_praypal_sunny_days", "Freyr ist noch {0} Tage sonnig gestimmt" },
        { "msg_praypal_disrespected", "Freyr fühlt sich heute missachtet" },
        { "msg_praypal_wrath", "Freyr ist heute mächtig böse" },
        { "msg_praypal_inactive", "Freyr kümmert sich um persönliche Angelegenheiten" },
        { "msg_praypal_taken", "Freyr wettert bereits woanders" },
        { "msg_praypal_overpowered", "Freyr kann seine Kräfte jetzt nicht entfalten" },
        { "msg_praypal_noremove", "Freyr ist nicht beeindruckt von deinem winzigen Hammer" },
        { "msg_praypal_wrath_begins", "Freyr entfesselt einen Sturm" },
        { "msg_praypal_busy", "Freyr ist beschäftigt und kann gerade nicht wüten" }
      };
      // Only these keys are replaced; for example msg_praypal_wrath_begins and the item texts stay
      // the same in both styles.
      if (Style.Value == TextStyle.Immersive)
      {
        english["piece_praypal"] = "Freyr's Idol";
        english["msg_praypal_unworthy"] = "Freyr deems the offering unworthy";
        english["msg_praypal_sunny_day"] = "Freyr looks kindly upon you today";
        english["msg_praypal_sunny_days"] = "Freyr looks kindly upon you for another {0} days";
        english["msg_praypal_disrespected"] = "Freyr is displeased today";
        english["msg_praypal_wrath"] = "Freyr's wrath rages in the skies today";
        english["msg_praypal_inactive"] = "Freyr is awaiting an offering";
        english["msg_praypal_taken"] = "Freyr already commands the skies nearby";
        english["msg_praypal_noremove"] = "Freyr resists your destructive hammer";
        english["msg_praypal_busy"] = "Freyr spares you this time, his gaze is elsewhere";
        german["piece_praypal"] = "Freyrs Idol";
        german["msg_praypal_unworthy"] = "Die Opfergabe ist Freyrs unwürdig";
        german["msg_praypal_sunny_day"] = "Freyr ist dir heute wohlgesonnen";
        german["msg_praypal_sunny_days"] = "Freyr ist dir noch {0} Tage wohlgesonnen";
        german["msg_praypal_disrespected"] = "Freyr ist heute ungnädig";
        german["msg_praypal_wrath"] = "Freyrs Zorn wütet heute am Himmel";
        german["msg_praypal_inactive"] = "Freyr erwartet eine Opfergabe";
        german["msg_praypal_taken"] = "Freyr herrscht gerade über einen nahen Himmel";
        german["msg_praypal_noremove"] = "Freyr widersteht deinem zerstörenden Hammer";
        german["msg_praypal_busy"] = "Freyr verschont dich diesmal, sein Blick ruht anderswo";
      }
      // Keys are added without the leading "$" that the game and the patches use when they look
      // them up, as in "$msg_praypal_taken".
      var localization = LocalizationManager.Instance.GetLocalization();
      localization.AddTranslation("English", english);
      localization.AddTranslation("German", german);
    }
  }
}
