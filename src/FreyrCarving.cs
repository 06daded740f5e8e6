namespace FreyrsPrayPal
{
  using Jotunn.Configs;
  using Jotunn.Entities;
  using Jotunn.Managers;
  using System;
  using UnityEngine;

  // A carved fragment of Freyr's idol, dropped by Greydwarf shamans; it
  // floats like wood.
  internal static class FreyrCarving
  {
    public const string PrefabName = "FreyrCarving";

    private const string BasePrefab = "Resin";
    private const string FloatingSource = "Wood";
    private const string ModelAsset = "FreyrCarving_Model";
    private const string BodyName = "FreyrCarving_Body";
    private const string Dropper = "Greydwarf_Shaman";
    /// <summary>
    /// The drop chance is a fraction, so 0.5 means one shaman in two on average.
    /// </summary>
    private const float DropChance = 0.5f;
    private const int MaxStackSize = 10;
    private const float IconDistance = 0.75f;
    /// <summary>
    /// The icon shows the carving tilted 75 degrees and then turned 50 degrees. Inverse applies
    /// this as a camera view rather than an object rotation.
    /// </summary>
    private static readonly Quaternion IconRotation = Quaternion.Inverse(Quaternion.Euler(0, -50, 0) * Quaternion.Euler(-75, 0, 0));

    /// <summary>
    /// Creates the item and adds it to the Greydwarf shaman's drops.
    /// </summary>
    public static void Register(AssetBundle bundle, GameObject prayPal)
    {
      var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefab);
      ReplaceVisual(prefab, bundle, prayPal);
      prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = MaxStackSize;
      // The icon is rendered here, after ReplaceVisual, so it shows the carving model and not the
      // resin.
      ItemManager.Instance.AddItem(new CustomItem(prefab, false, new ItemConfig
      {
        Name = "$item_freyrcarving",
        Description = "$item_freyrcarving_description",
        Icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
        {
          Rotation = IconRotation,
          DistanceMultiplier = IconDistance
        })
      }));

      var dropper = PrefabManager.Instance.GetPrefab(Dropper);
      // This changes the shared shaman prefab, so every shaman spawned afterwards can drop the
      // carving.
      dropper.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop
      {
        m_prefab = prefab,
        m_amountMin = 1,
        m_amountMax = 1,
        m_chance = DropChance,
        m_levelMultiplier = false
      });
    }

    // Replaces the resin's look with the bundled carving model on a copy of
    // the idol's wood material, sizes the collider to the carving and lets
    // it float like wood.
    private static void ReplaceVisual(GameObject prefab, AssetBundle bundle, GameObject prayPal)
    {
      // DestroyImmediate is used because the prefab is never instantiated here. The components
      // have to be gone before new ones are added below.
      UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
      UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
      foreach (var resinCollider in prefab.GetComponents<Collider>())
      {
        UnityEngine.Object.DestroyImmediate(resinCollider);
      }
      // Remove the resin's child objects.
      for (var i = prefab.transform.childCount - 1; i >= 0; i--)
      {
        UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
      }

      // With false, the model keeps its local position relative to the item, not its world
      // position.
      var visual = UnityEngine.Object.Instantiate(bundle.LoadAsset<GameObject>(ModelAsset), prefab.transform, false);
      visual.name = ModelAsset;
      // Put the model on the item's layer.
      foreach (var transform in visual.GetComponentsInChildren<Transform>(true))
      {
        transform.gameObject.layer = prefab.layer;
      }
      var renderers = prayPal.GetComponentsInChildren<MeshRenderer>(true);
      // The search matches by renderer name, so the idol's body renderer has to keep its name.
      var idolBody = Array.Find(renderers, renderer => renderer.name == PrayPalPiece.BodyName);
      // Own material, based on the idol's wood.
      var skin = new Material(idolBody.sharedMaterial) { name = PrefabName + "_Wood" };
      skin.SetTexture("_MainTex", bundle.LoadAsset<Texture2D>(PrefabName + "_Wood"));
      skin.SetTexture("_BumpMap", bundle.LoadAsset<Texture2D>(PrefabName + "_Wood_Normal"));
      var body = visual.transform.Find(BodyName);
      body.GetComponent<MeshRenderer>().sharedMaterial = skin;
      // Mesh bounds are in the body's local space. The collider fits only while the body sits at
      // the model root's origin, unscaled.
      var bounds = body.GetComponent<MeshFilter>().sharedMesh.bounds;

      var collider = prefab.AddComponent<BoxCollider>();
      collider.center = bounds.center;
      collider.size = bounds.size;

      // Float like wood.
      var floating = PrefabManager.Instance.GetPrefab(FloatingSource).GetComponent<Floating>();
      var carvingFloating = prefab.AddComponent<Floating>();
      carvingFloating.m_waterLevelOffset = floating.m_waterLevelOffset;
      carvingFloating.m_forceDistance = floating.m_forceDistance;
      carvingFloating.m_force = floating.m_force;
      carvingFloating.m_balanceForceFraction = floating.m_balanceForceFraction;
      carvingFloating.m_damping = floating.m_damping;
      carvingFloating.m_impactEffects = floating.m_impactEffects;
    }
  }
}
