// Replacement for the modding library Jotunn: cloned and looked-up prefabs, items and pieces added
// to the game, texts fed to the game's localization, the plugin's own bundle, and the log. Icons are
// blank sprites: the renderer is not rebuilt.
namespace Jotunn
{
  using System;

  public static class Logger
  {
    public static void LogInfo(object data)
    {
      Console.WriteLine("[Info   : Jotunn] " + data);
    }
  }

  /// <summary>
  /// The stub only holds this flag; Jotunn syncs such entries from the server and locks them for
  /// clients that are not admins.
  /// </summary>
  public sealed class ConfigurationManagerAttributes
  {
    public bool? IsAdminOnly;
  }
}

namespace Jotunn.Utils
{
  using System;
  using System.Linq;
  using System.Reflection;
  using System.Runtime.CompilerServices;
  using UnityEngine;

  public enum CompatibilityLevel
  {
    EveryoneMustHaveMod
  }

  public enum VersionStrictness
  {
    Minor
  }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class NetworkCompatibilityAttribute : Attribute
  {
    /// <summary>
    /// Both arguments are ignored here, unlike Jotunn, which compares the mod's presence and
    /// version between client and server on connecting.
    /// </summary>
    public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
    {
    }
  }

  public static class AssetUtils
  {
    // Reads the calling assembly's resource of that name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static AssetBundle LoadAssetBundleFromResources(string bundleName)
    {
      var assembly = Assembly.GetCallingAssembly();
      var resource = assembly.GetManifestResourceNames().First(name => name.EndsWith(bundleName));
      return AssetBundle.LoadFromStream(assembly.GetManifestResourceStream(resource));
    }
  }
}

namespace Jotunn.Configs
{
  using UnityEngine;

  public sealed class ItemConfig
  {
    public string Name;
    public string Description;
    public Sprite Icon;
  }

  public sealed class PieceConfig
  {
    public string Name;
    public string Description;
    public string PieceTable;
    public string Category;
    public RequirementConfig[] Requirements;
  }

  public sealed class RequirementConfig
  {
    public readonly string Item;
    public readonly int Amount;
    public readonly int AmountPerLevel;
    public readonly bool Recover;

    public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
    {
      Item = item;
      Amount = amount;
      AmountPerLevel = amountPerLevel;
      Recover = recover;
    }
  }

  public static class PieceTables
  {
    public const string Hammer = "_HammerPieceTable";
  }

  public static class PieceCategories
  {
    public const string Misc = "Misc";
  }
}

namespace Jotunn.Entities
{
  using Jotunn.Configs;
  using System.Collections.Generic;
  using UnityEngine;

  public sealed class CustomItem
  {
    public readonly GameObject ItemPrefab;
    public readonly ItemConfig Config;

    /// <summary>
    /// fixReference is ignored here, unlike Jotunn, which resolves the prefab's mock references
    /// when it is true.
    /// </summary>
    public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
    {
      ItemPrefab = itemPrefab;
      Config = itemConfig;
    }
  }

  public sealed class CustomPiece
  {
    public readonly GameObject PiecePrefab;
    public readonly PieceConfig Config;

    /// <summary>
    /// fixReference is ignored here as well, unlike Jotunn.
    /// </summary>
    public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
    {
      PiecePrefab = piecePrefab;
      Config = pieceConfig;
    }
  }

  public sealed class CustomLocalization
  {
    public void AddTranslation(in string language, Dictionary<string, string> tokenValue)
    {
      foreach (var pair in tokenValue)
      {
        Localization.instance.AddWord(language, pair.Key, pair.Value);
      }
    }
  }
}

namespace Jotunn.Managers
{
  using Jotunn.Entities;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using UnityEngine;

  public sealed class PrefabManager
  {
    public static readonly PrefabManager Instance = new PrefabManager();
    private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
    private GameObject m_root;

    public static event Action OnVanillaPrefabsAvailable;

    // Raised once the game's prefabs exist. Piece requirements are looked up after every handler.
    internal static void VanillaPrefabsAvailable()
    {
      OnVanillaPrefabsAvailable?.Invoke();
      PieceManager.Instance.ResolveRequirements();
    }

    // A copy below an inactive root, so it stays asleep.
    public GameObject CreateClonedPrefab(string name, string baseName)
    {
      if (!m_root)
      {
        m_root = new GameObject("_JotunnPrefabs");
        m_root.SetActive(false);
      }
      var prefab = UnityEngine.Object.Instantiate(GetPrefab(baseName), m_root.transform, false);
      prefab.name = name;
      m_prefabs[name] = prefab;
      return prefab;
    }

    public GameObject GetPrefab(string name)
    {
      return m_prefabs.TryGetValue(name, out var prefab) ? prefab : ZNetScene.instance.GetPrefab(name);
    }
  }

  public sealed class ItemManager
  {
    public static readonly ItemManager Instance = new ItemManager();

    public void AddItem(CustomItem customItem)
    {
      var shared = customItem.ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
      shared.m_name = customItem.Config.Name;
      shared.m_description = customItem.Config.Description;
      shared.m_icons = new[] { customItem.Config.Icon };
      ZNetScene.instance.m_prefabs.Add(customItem.ItemPrefab);
    }
  }

  public sealed class PieceManager
  {
    public static readonly PieceManager Instance = new PieceManager();
    private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();

    public void AddPiece(CustomPiece customPiece)
    {
      var piece = customPiece.PiecePrefab.GetComponent<Piece>();
      piece.m_name = customPiece.Config.Name;
      piece.m_description = customPiece.Config.Description;
      piece.m_category = customPiece.Config.Category;
      PrefabManager.Instance.GetPrefab(customPiece.Config.PieceTable).GetComponent<PieceTable>().m_pieces.Add(customPiece.PiecePrefab);
      ZNetScene.instance.m_prefabs.Add(customPiece.PiecePrefab);
      m_pieces.Add(customPiece);
    }

    internal void ResolveRequirements()
    {
      foreach (var customPiece in m_pieces)
      {
        customPiece.PiecePrefab.GetComponent<Piece>().m_resources = customPiece.Config.Requirements.Select(requirement => new Piece.Requirement
        {
          m_resItem = PrefabManager.Instance.GetPrefab(requirement.Item).GetComponent<ItemDrop>(),
          m_amount = requirement.Amount,
          m_amountPerLevel = requirement.AmountPerLevel,
          m_recover = requirement.Recover
        }).ToArray();
      }
    }
  }

  public sealed class RenderManager
  {
    public static readonly RenderManager Instance = new RenderManager();

    public Sprite Render(GameObject target, Quaternion rotation)
    {
      return new Sprite { name = target.name };
    }

    public Sprite Render(RenderRequest renderRequest)
    {
      return Render(renderRequest.Target, renderRequest.Rotation);
    }

    public sealed class RenderRequest
    {
      public RenderRequest(GameObject target)
      {
        Target = target;
      }

      public GameObject Target { get; }

      public Quaternion Rotation { get; set; }

      public float DistanceMultiplier { get; set; }
    }
  }

  public sealed class LocalizationManager
  {
    public static readonly LocalizationManager Instance = new LocalizationManager();
    private readonly CustomLocalization m_localization = new CustomLocalization();

    public CustomLocalization GetLocalization()
    {
      return m_localization;
    }
  }
}
