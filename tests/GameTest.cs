using Xunit;

// The game is one world per run, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FreyrsPrayPal.Tests
{
  using Example;
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using UnityEngine;

  // Loads the plugin once per run as the example does, in a new working directory. Each test starts
  // at noon of day 2 with the player at the world centre and nothing going on; what it prints is
  // kept, and the idols that it placed are removed after it.
  public abstract class GameTest : IDisposable
  {
    protected const string PaidDayKey = "FreyrsPrayPal_PaidDay";
    protected static readonly Player player;
    protected readonly StringWriter output = new StringWriter();
    private readonly List<GameObject> m_placed = new List<GameObject>();

    static GameTest()
    {
      Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
      player = Program.Start();
    }

    protected GameTest()
    {
      Console.SetOut(output);
      ZNet.instance.m_netTime = 2.5 * EnvMan.DayLengthSec;
      EnvMan.instance.m_debugEnv = "";
      RandEventSystem.instance.m_env = null;
      PersistentEventSystem.instance.m_env = null;
      EnvZone.s_env = null;
      player.transform.position = Vector3.zero;
      player.m_intro = player.m_interior = false;
      player.GetInventory().GetAllItems().Clear();
      Plugin.FreezingMoodWeather.Value = true;
      Localization.instance.m_language = "English";
    }

    protected static string Weather => EnvMan.instance.GetCurrentEnvironment().m_name;

    public void Dispose()
    {
      m_placed.ForEach(UnityEngine.Object.Destroy);
    }

    // An idol beside the world centre, with the items (PREFAB:COUNT) in its bowl.
    protected GameObject Place(float x, params string[] items)
    {
      var idol = player.PlacePiece(ZNetScene.instance.GetPrefab("PrayPal"), new Vector3(x, 0, 0));
      m_placed.Add(idol);
      foreach (var item in items)
      {
        var parts = item.Split(':');
        Bowl(idol).AddItem(parts[0], int.Parse(parts[1]));
      }
      return idol;
    }

    protected static Inventory Bowl(GameObject idol)
    {
      return idol.GetComponent<Container>().GetInventory();
    }

    protected static int Count(GameObject idol, string name)
    {
      return Bowl(idol).GetAllItems().Where(item => item.m_shared.m_name == "$item_" + name).Sum(item => item.m_stack);
    }

    protected static string Status(GameObject idol)
    {
      return idol.GetComponent<Container>().GetHoverText().Split('\n')[2];
    }

    protected static ZDO Zdo(GameObject idol)
    {
      return idol.GetComponent<ZNetView>().GetZDO();
    }

    protected static void Hit(GameObject idol, Character attacker)
    {
      idol.GetComponent<WearNTear>().RPC_Damage(0, new HitData { m_attacker = attacker });
    }

    protected static bool Remove(GameObject idol)
    {
      player.m_hoveringPiece = idol.GetComponent<Piece>();
      return player.RemovePiece();
    }
  }
}
