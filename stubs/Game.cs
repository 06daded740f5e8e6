// Stand-in for the game, which is not rebuilt: its start, the prefab registry with the vanilla
// prefabs that the mod clones and a few items to offer, network time, ZDOs and RPCs on this one
// peer, the world's biomes, the day and the weather, and the local player.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public static class Game
{
  // The world singletons, the prefab registry and the local player at the world centre.
  public static Player Start()
  {
    var main = new GameObject("_GameMain");
    main.AddComponent<ZNet>();
    main.AddComponent<EnvMan>();
    ZNetScene.instance = new ZNetScene();
    // Where the modding library hooks the game: its prefabs exist now.
    Jotunn.Managers.PrefabManager.VanillaPrefabsAvailable();
    var player = new GameObject("Player");
    player.AddComponent<ZNetView>();
    return Player.m_localPlayer = player.AddComponent<Player>();
  }
}

public sealed class ZNetScene
{
  public static ZNetScene instance;
  public readonly List<GameObject> m_prefabs = new List<GameObject>();
  private readonly GameObject m_root = new GameObject("_Prefabs");

  public ZNetScene()
  {
    // Prefabs lie below an inactive root, so they stay asleep.
    m_root.SetActive(false);
    Item("Resin", ItemDrop.ItemData.ItemType.Material, 0, 50);
    var floating = Item("Wood", ItemDrop.ItemData.ItemType.Material, 0, 50).AddComponent<Floating>();
    floating.m_waterLevelOffset = 0.5f;
    floating.m_forceDistance = 1;
    floating.m_force = 0.5f;
    floating.m_balanceForceFraction = 0.02f;
    floating.m_damping = 0.05f;
    floating.m_impactEffects = new EffectList();
    Item("Coins", ItemDrop.ItemData.ItemType.Material, 1, 999);
    Item("Ruby", ItemDrop.ItemData.ItemType.Material, 20, 50);
    Item("Raspberry", ItemDrop.ItemData.ItemType.Consumable, 0, 50);
    Item("KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0, 1);
    Prefab("Greydwarf_Shaman", typeof(ZNetView), typeof(Character), typeof(CharacterDrop));
    var wardStone = Prefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(PrivateArea), typeof(LODGroup));
    wardStone.layer = 10;
    var model = Child(Child(wardStone, "new"), "default").AddComponent<MeshRenderer>();
    model.sharedMaterials = new[] { new Material("Guardstone_Oden_mat"), new Material("Guardstone_OdenGlow_mat") };
    Child(wardStone, "AreaMarker");
    var chest = Prefab("piece_chest_wood", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Container)).GetComponent<Container>();
    chest.m_name = "$piece_chestwood";
    chest.m_bkg = new Sprite { name = "woodchest" };
    chest.m_checkGuardStone = true;
    Prefab("_HammerPieceTable", typeof(PieceTable));
  }

  public GameObject GetPrefab(string name)
  {
    return m_prefabs.Find(prefab => prefab.name == name);
  }

  private GameObject Item(string name, ItemDrop.ItemData.ItemType type, int value, int maxStackSize)
  {
    var prefab = Prefab(name, typeof(MeshRenderer), typeof(MeshFilter), typeof(BoxCollider), typeof(ItemDrop));
    prefab.layer = 12;
    Child(prefab, "attach");
    prefab.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData
    {
      m_name = "$item_" + name.ToLowerInvariant(),
      m_itemType = type,
      m_value = value,
      m_maxStackSize = maxStackSize
    };
    return prefab;
  }

  private GameObject Prefab(string name, params Type[] components)
  {
    var prefab = Child(m_root, name);
    foreach (var component in components)
    {
      prefab.AddComponent(component);
    }
    m_prefabs.Add(prefab);
    return prefab;
  }

  private static GameObject Child(GameObject parent, string name)
  {
    var child = new GameObject(name) { layer = parent.layer };
    child.transform.parent = parent.transform;
    return child;
  }
}

public sealed class ZNet : MonoBehaviour
{
  public static ZNet instance;
  // Starts at noon of day 2.
  public double m_netTime = 2.5 * EnvMan.DayLengthSec;

  private void Awake()
  {
    instance = this;
  }

  private void Update()
  {
    m_netTime += Time.deltaTime;
  }

  public double GetTimeSeconds()
  {
    return m_netTime;
  }

  // This peer's id, which owns what it creates.
  public long GetUID()
  {
    // A fixed id here, where the game gives each session its own id.
    return 1;
  }
}

public sealed class ZDO
{
  private static long s_lastId;
  public readonly long m_uid = ++s_lastId;
  private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
  private long m_owner;

  public int GetInt(string name, int defaultValue = 0)
  {
    return Get(name, defaultValue);
  }

  public long GetLong(string name, long defaultValue = 0)
  {
    return Get(name, defaultValue);
  }

  public string GetString(string name, string defaultValue = "")
  {
    return Get(name, defaultValue);
  }

  public void Set(string name, object value)
  {
    m_values[name] = value;
  }

  public bool HasOwner()
  {
    return m_owner != 0;
  }

  public long GetOwner()
  {
    return m_owner;
  }

  public void SetOwner(long owner)
  {
    m_owner = owner;
  }

  private T Get<T>(string name, T defaultValue)
  {
    return m_values.TryGetValue(name, out var value) ? (T)value : defaultValue;
  }
}

public sealed class ZNetView : MonoBehaviour
{
  public const long Everybody = 0;
  public bool m_distant;
  private ZDO m_zdo;
  private Dictionary<string, Action<long>> m_functions;

  // An object in the world gets a ZDO owned by this peer.
  private void Awake()
  {
    m_zdo = new ZDO();
    m_zdo.SetOwner(ZNet.instance.GetUID());
    m_functions = new Dictionary<string, Action<long>>();
  }

  public ZDO GetZDO()
  {
    return m_zdo;
  }

  public bool IsValid()
  {
    return this && m_zdo != null;
  }

  public bool IsOwner()
  {
    return m_zdo.GetOwner() == ZNet.instance.GetUID();
  }

  public void ClaimOwnership()
  {
    m_zdo.SetOwner(ZNet.instance.GetUID());
  }

  public void Register(string name, Action<long> function)
  {
    m_functions[name] = function;
  }

  // Only this peer is here, so an RPC reaches its handler when sent to everybody or to this peer.
  public void InvokeRPC(long targetID, string method)
  {
    if (targetID == Everybody || targetID == ZNet.instance.GetUID())
    {
      m_functions[method](ZNet.instance.GetUID());
    }
  }
}

public sealed class WorldGenerator
{
  public static readonly WorldGenerator instance = new WorldGenerator();

  private static readonly Heightmap.Biome[] Rings =
  {
    Heightmap.Biome.Meadows,
    Heightmap.Biome.BlackForest,
    Heightmap.Biome.Swamp,
    Heightmap.Biome.Mountain,
    Heightmap.Biome.Plains,
    Heightmap.Biome.Mistlands,
    Heightmap.Biome.AshLands,
    Heightmap.Biome.DeepNorth
  };

  // Rings of 1000 m around the world centre, the ocean beyond them.
  public Heightmap.Biome GetBiome(Vector3 point)
  {
    var ring = (int)(Math.Sqrt(point.x * point.x + point.z * point.z) / 1000);
    return ring < Rings.Length ? Rings[ring] : Heightmap.Biome.Ocean;
  }
}

public static class Heightmap
{
  public enum Biome
  {
    Meadows,
    BlackForest,
    Swamp,
    Mountain,
    Plains,
    Mistlands,
    AshLands,
    DeepNorth,
    Ocean
  }
}

public sealed class EnvSetup
{
  public string m_name;
}

public sealed class EnvMan : MonoBehaviour
{
  public const double DayLengthSec = 1800;
  // The morning starts this part into the day.
  public const double MorningStart = 0.25;
  public static EnvMan instance;
  public string m_debugEnv = "";
  private EnvSetup m_currentEnv;

  private void Awake()
  {
    instance = this;
  }

  // The environment update: the override, else the biome's scheduled weather.
  private void Update()
  {
    var player = Player.m_localPlayer;
    if (!player)
    {
      return;
    }
    var biome = WorldGenerator.instance.GetBiome(player.transform.position);
    // The weather is fixed per biome here, with no schedule, unlike the game, which changes among
    // each biome's environments over time.
    var name = GetEnvironmentOverride() ?? (biome == Heightmap.Biome.Swamp ? "SwampRain" : "Rain");
    if (m_currentEnv?.m_name != name)
    {
      m_currentEnv = new EnvSetup { m_name = name };
    }
  }

  public string GetEnvironmentOverride()
  {
    if (!string.IsNullOrEmpty(m_debugEnv))
    {
      return m_debugEnv;
    }
    if (Player.m_localPlayer.InIntro())
    {
      return "ThunderStorm";
    }
    var raid = RandEventSystem.instance.GetEnvOverride();
    if (!string.IsNullOrEmpty(raid))
    {
      return raid;
    }
    var zone = EnvZone.GetEnvironment();
    return string.IsNullOrEmpty(zone) ? null : zone;
  }

  public EnvSetup GetCurrentEnvironment()
  {
    return m_currentEnv;
  }

  public int GetDay(double time)
  {
    return (int)(time / DayLengthSec);
  }

  public double GetMorningStartSec(int day)
  {
    return (day + MorningStart) * DayLengthSec;
  }
}

// A running raid's weather.
public sealed class RandEventSystem
{
  public static readonly RandEventSystem instance = new RandEventSystem();
  public string m_env;

  public string GetEnvOverride()
  {
    return m_env;
  }
}

// A running persistent event's weather.
public sealed class PersistentEventSystem
{
  public static readonly PersistentEventSystem instance = new PersistentEventSystem();
  public string m_env;

  public string GetEnvironmentOverride()
  {
    return m_env;
  }
}

// The weather of the environment zone that the local player is in.
public static class EnvZone
{
  public static string s_env;

  public static string GetEnvironment()
  {
    return s_env;
  }
}

public sealed class Localization
{
  public static readonly Localization instance = new Localization();
  public string m_language = "English";

  private readonly Dictionary<string, Dictionary<string, string>> m_words = new Dictionary<string, Dictionary<string, string>>
  {
    { "English", new Dictionary<string, string> { { "piece_container_open", "Open" } } },
    { "German", new Dictionary<string, string> { { "piece_container_open", "Öffnen" } } }
  };

  public void AddWord(string language, string key, string text)
  {
    m_words[language][key] = text;
  }

  // Replaces each $token with its word in the player's language.
  public string Localize(string text)
  {
    // A token with no word keeps its $ form here, where the game shows the bare key in brackets
    // instead.
    return Regex.Replace(text, @"\$(\w+)", token => m_words[m_language].TryGetValue(token.Groups[1].Value, out var word) ? word : token.Value);
  }
}

public sealed class Chat
{
  public static readonly Chat instance = new Chat();

  public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
  {
    // Prints the localized text to the console and ignores the offset, cull distance, time to
    // live, topic and size, where the game shows the text above the talker.
    Console.WriteLine(talker.name + ": " + Localization.instance.Localize(text));
  }
}

public static class MessageHud
{
  public enum MessageType
  {
    Center
  }
}

public class Character : MonoBehaviour
{
  public long GetOwner()
  {
    return GetComponent<ZNetView>().GetZDO().GetOwner();
  }
}

public sealed class Player : Character
{
  public static Player m_localPlayer;
  public bool m_intro;
  public bool m_interior;
  // The piece that the hammer points at.
  public Piece m_hoveringPiece;
  private readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

  public Inventory GetInventory()
  {
    return m_inventory;
  }

  public bool InIntro()
  {
    return m_intro;
  }

  public bool InInterior()
  {
    return m_interior;
  }

  public void Message(MessageHud.MessageType type, string msg)
  {
    // Prints to the console and ignores the type, where the game shows the message on the player's
    // HUD.
    Console.WriteLine(Localization.instance.Localize(msg));
  }

  public GameObject PlacePiece(GameObject prefab, Vector3 position)
  {
    var piece = Object.Instantiate(prefab, position, Quaternion.identity);
    foreach (var placed in piece.GetComponents<IPlaced>())
    {
      placed.OnPlaced();
    }
    return piece;
  }

  public bool CheckCanRemovePiece(Piece piece)
  {
    return piece;
  }

  // The hammer's removal of the piece that it points at.
  public bool RemovePiece()
  {
    if (!CheckCanRemovePiece(m_hoveringPiece))
    {
      return false;
    }
    // Destroys the piece without dropping anything, where the game's removal drops the
    // requirements marked to be recovered.
    Object.Destroy(m_hoveringPiece.gameObject);
    return true;
  }
}

public interface IPlaced
{
  void OnPlaced();
}

public sealed class HitData
{
  public Character m_attacker;

  public Character GetAttacker()
  {
    return m_attacker;
  }
}

public sealed class Piece : MonoBehaviour
{
  public string m_name;
  public string m_description;
  public string m_category;
  public Sprite m_icon;
  public bool m_primaryTarget = true;
  public bool m_randomTarget = true;
  public Requirement[] m_resources = new Requirement[0];

  [Serializable]
  public sealed class Requirement
  {
    public ItemDrop m_resItem;
    public int m_amount;
    public int m_amountPerLevel;
    public bool m_recover;
  }
}

public sealed class PieceTable : MonoBehaviour
{
  public List<GameObject> m_pieces = new List<GameObject>();
}

public sealed class WearNTear : MonoBehaviour
{
  public float m_health = 1000;

  /// <summary>
  /// Empty here, so hits change nothing; in the game this lowers the piece's health and can break
  /// it.
  /// </summary>
  public void RPC_Damage(long sender, HitData hit)
  {
  }
}

public sealed class PrivateArea : MonoBehaviour
{
}

[Serializable]
public sealed class EffectList
{
}

public sealed class Floating : MonoBehaviour
{
  public float m_waterLevelOffset;
  public float m_forceDistance;
  public float m_force;
  public float m_balanceForceFraction;
  public float m_damping;
  public EffectList m_impactEffects;
}

public sealed class CharacterDrop : MonoBehaviour
{
  public List<Drop> m_drops = new List<Drop>();

  // What a dead creature drops: each entry by its chance.
  public List<KeyValuePair<GameObject, int>> GenerateDropList()
  {
    // The creature's level and m_levelMultiplier are ignored here, where the game scales the
    // amount by the creature's level.
    return m_drops.Where(drop => Random.value < drop.m_chance)
      .Select(drop => new KeyValuePair<GameObject, int>(drop.m_prefab, Random.Range(drop.m_amountMin, drop.m_amountMax + 1)))
      .ToList();
  }

  [Serializable]
  public sealed class Drop
  {
    public GameObject m_prefab;
    public int m_amountMin = 1;
    public int m_amountMax = 1;
    public float m_chance = 1;
    public bool m_levelMultiplier = true;
  }
}
