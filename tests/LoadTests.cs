/*
 * Checks what the plugin sets up once loaded. It covers the config file and its defaults, the
 * carving item and its shaman drop, and the idol piece with its bowl and its place on the hammer.
 * The config test also runs the example program as separate dotnet processes in a fresh directory.
 * It edits that directory's config between the two runs and reads each run's standard output.
 */
namespace FreyrsPrayPal.Tests
{
  using Example;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using UnityEngine;
  using Xunit;

  public sealed class LoadTests : GameTest
  {
    /// <summary>
    /// The path is relative to the working directory. GameTest's static constructor moves that
    /// directory into a new temporary folder, so the first check reads this run's own file.
    /// </summary>
    private const string ConfigFile = "BepInEx/config/de.ixtafen.valheim.freyrspraypal.cfg";

    [Fact]
    public void ConfigIsWrittenWithItsDefaultsAndReadAfterARestart()
    {
      var config = File.ReadAllText(ConfigFile);
      Assert.Contains("[Weather]", config);
      Assert.Contains("FreezingMoodWeather = true", config);
      Assert.Contains("[Texts]", config);
      Assert.Contains("Style = Wacky", config);

      // The first start in a fresh directory writes a default config. Changing the style there and
      // starting again shows the saved value is read back, through the idol's name and its status
      // text after 25 coins are paid.
      var directory = Directory.CreateTempSubdirectory().FullName;
      Assert.Contains("Freyr's PrayPal", Start(directory));
      var saved = Path.Combine(directory, ConfigFile);
      File.WriteAllText(saved, File.ReadAllText(saved).Replace("Style = Wacky", "Style = Immersive"));
      var restarted = Start(directory, "Coins:25");
      Assert.Contains("Freyr's Idol", restarted);
      Assert.Contains("Freyr looks kindly upon you today", restarted);
    }

    [Fact]
    public void CarvingIsResinRemadeAndShamansDropIt()
    {
      var carving = ZNetScene.instance.GetPrefab("FreyrCarving");
      // The carving's root has no mesh of its own. Its look comes from its single child model, and
      // every part of that model shares the root's layer.
      Assert.Null(carving.GetComponent<MeshRenderer>());
      Assert.Null(carving.GetComponent<MeshFilter>());
      var model = Assert.Single(carving.GetComponentsInChildren<Transform>(), part => part.parent == carving.transform);
      Assert.Equal("FreyrCarving_Model", model.name);
      Assert.All(model.GetComponentsInChildren<Transform>(), part => Assert.Equal(carving.layer, part.gameObject.layer));
      var skin = model.Find("FreyrCarving_Body").GetComponent<MeshRenderer>().sharedMaterial;
      Assert.Equal("FreyrCarving_Wood", skin.name);
      Assert.Equal("FreyrCarving_Wood", skin.GetTexture("_MainTex").name);
      Assert.Equal("FreyrCarving_Wood_Normal", skin.GetTexture("_BumpMap").name);
      var collider = Assert.IsType<BoxCollider>(Assert.Single(carving.GetComponents<Collider>()));
      Assert.Equal(new Vector3(1, 1, 1), collider.size);
      var floating = carving.GetComponent<Floating>();
      var wood = ZNetScene.instance.GetPrefab("Wood").GetComponent<Floating>();
      // The carving floats with the same settings as the Wood prefab.
      Assert.Equal(
        (wood.m_waterLevelOffset, wood.m_forceDistance, wood.m_force, wood.m_balanceForceFraction, wood.m_damping, wood.m_impactEffects),
        (floating.m_waterLevelOffset, floating.m_forceDistance, floating.m_force, floating.m_balanceForceFraction, floating.m_damping, floating.m_impactEffects));
      var shared = carving.GetComponent<ItemDrop>().m_itemData.m_shared;
      Assert.Equal((10, "$item_freyrcarving", "$item_freyrcarving_description"), (shared.m_maxStackSize, shared.m_name, shared.m_description));
      Assert.NotNull(Assert.Single(shared.m_icons));

      // The resin prefab keeps its renderer, collider, single child and stack size of 50. Building
      // the carving leaves it as it was.
      var resin = ZNetScene.instance.GetPrefab("Resin");
      Assert.NotNull(resin.GetComponent<MeshRenderer>());
      Assert.NotNull(resin.GetComponent<BoxCollider>());
      Assert.Equal(1, resin.transform.childCount);
      Assert.Equal((50, "$item_resin"), (resin.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize, resin.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));

      var shaman = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf_Shaman"), Vector3.zero, Quaternion.identity);
      // In 1000 generated drop lists, one carving should appear in between 400 and 600 of them,
      // about half.
      var drops = Enumerable.Range(0, 1000).Count(kill => shaman.GetComponent<CharacterDrop>().GenerateDropList().Any(drop => drop.Key == carving && drop.Value == 1));
      Assert.InRange(drops, 400, 600);
      Object.Destroy(shaman);
    }

    [Fact]
    public void IdolIsTheWardStoneRemadeOnTheHammer()
    {
      var idol = ZNetScene.instance.GetPrefab("PrayPal");
      var chest = ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Container>();
      // The idol carries no PrivateArea or LODGroup. Its model is a single child named "new", with
      // the body, emblem and eyes below one more level.
      Assert.Null(idol.GetComponent<PrivateArea>());
      Assert.Null(idol.GetComponent<LODGroup>());
      var model = Assert.Single(idol.GetComponentsInChildren<Transform>(), part => part.parent == idol.transform);
      Assert.Equal("new", model.name);
      var parts = Assert.Single(model.GetComponentsInChildren<Transform>(), part => part.parent == model).GetComponentsInChildren<MeshRenderer>();
      Assert.Equal(new[] { "PrayPal_Body", "PrayPal_Emblem", "PrayPal_Eyes" }, parts.Select(part => part.name));
      Assert.All(parts, part => Assert.Equal(10, part.gameObject.layer));
      Assert.Equal(new[] { "PrayPal_Wood", "PrayPal_Emblem", "PrayPal_Eyes" }, parts.Select(part => part.sharedMaterial.GetTexture("_MainTex").name));
      Assert.Equal("PrayPal_Eyes_Glow", parts[2].sharedMaterial.GetTexture("_EmissionMap").name);
      Assert.False(parts[1].sharedMaterial.IsKeywordEnabled("_EMISSION"));
      // The body's capsule collider is 1 high with radius 0.5. The piece has 2000 health and is
      // neither a primary nor a random target.
      var collider = parts[0].GetComponent<CapsuleCollider>();
      Assert.Equal((1f, 0.5f), (collider.height, collider.radius));
      Assert.True(idol.GetComponent<ZNetView>().m_distant);
      Assert.Equal(2000, idol.GetComponent<WearNTear>().m_health);
      var piece = idol.GetComponent<Piece>();
      Assert.False(piece.m_primaryTarget || piece.m_randomTarget);
      Assert.NotNull(piece.m_icon);
      var bowl = idol.GetComponent<Container>();
      // The bowl is a 4 by 1 container. Its background, privacy, guard stone check and open and
      // close effects match the wooden chest.
      Assert.Equal(("$piece_praypal", 4, 1), (bowl.m_name, bowl.m_width, bowl.m_height));
      Assert.Equal(
        (chest.m_bkg, chest.m_privacy, chest.m_checkGuardStone, chest.m_openEffects, chest.m_closeEffects),
        (bowl.m_bkg, bowl.m_privacy, bowl.m_checkGuardStone, bowl.m_openEffects, bowl.m_closeEffects));
      Assert.NotNull(idol.GetComponent<PrayPal>());

      Assert.Contains(idol, ZNetScene.instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>().m_pieces);
      Assert.Equal(("$piece_praypal", "Misc"), (piece.m_name, piece.m_category));
      // The recipe is four carvings and ten resin, and both are given back when the idol is
      // removed.
      Assert.Equal(
        new[] { ("FreyrCarving", 4, true), ("Resin", 10, true) },
        piece.m_resources.Select(requirement => (requirement.m_resItem.name, requirement.m_amount, requirement.m_recover)));
    }

    // Starts the example in its own working directory.
    private static string Start(string directory, params string[] items)
    {
      // The example is run with dotnet on this test's own Program assembly. The items, in
      // PREFAB:COUNT form, go on as extra arguments.
      var start = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardOutput = true };
      start.ArgumentList.Add(typeof(Program).Assembly.Location);
      items.ToList().ForEach(start.ArgumentList.Add);
      using var process = Process.Start(start);
      // Standard output is read to its end before waiting for exit. Otherwise a full pipe could
      // stall the child while the test waits on it.
      var output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      return output;
    }
  }
}
