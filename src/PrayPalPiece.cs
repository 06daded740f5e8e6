/*
 * Builds the sanctuary prefab by cloning the game's guard stone, stripping its area protection,
 * LOD group and every child but the model, and placing an idol from the asset bundle inside that
 * model. The idol's wood, emblem and eye materials are copied from the ward stone's own materials
 * and retextured, and a capsule collider is fitted to the carved body. A 4 by 1 container that
 * borrows the wooden chest's settings is added, then a PrayPal component, and the piece is
 * registered on the hammer with its recipe.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FreyrsPrayPal
{
    /// <summary>Registers the sanctuary building piece.</summary>
    internal static class PrayPalPiece
    {
        public const string PrefabName = "PrayPal";
        public const string EmblemName = "PrayPal_Emblem";
        public const string EyesName = "PrayPal_Eyes";
        public const string BodyName = "PrayPal_Body";
        private const float Health = 2000f;
        private const string ModelChild = "new";
        private const string IdolAsset = "PrayPal_Model";
        private const string WardStoneMaterial = "Guardstone_Oden_mat";
        private const string WardGlowMaterial = "Guardstone_OdenGlow_mat";

        public static GameObject Register(AssetBundle bundle)
        {
            // The wooden chest is read only as a source of container settings for the offering
            // bowl.
            Container chest = PrefabManager.Instance.GetPrefab("piece_chest_wood").GetComponent<Container>();

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "guard_stone");

            // Strip the ward stone's area protection and every child but its model.
            Object.DestroyImmediate(prefab.GetComponent<PrivateArea>());
            Object.DestroyImmediate(prefab.GetComponent<LODGroup>());
            // Children are destroyed from the last index down, because each immediate destroy
            // shifts the indices after it.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = prefab.transform.GetChild(i);
                if (child.name != ModelChild)
                {
                    Object.DestroyImmediate(child.gameObject);
                }
            }

            AddIdol(prefab.transform.Find(ModelChild), bundle);

            prefab.GetComponent<ZNetView>().m_distant = true;
            prefab.GetComponent<WearNTear>().m_health = Health;

            Piece piece = prefab.GetComponent<Piece>();
            piece.m_primaryTarget = false;
            piece.m_randomTarget = false;

            // Render the piece itself as its icon.
            piece.m_icon = RenderManager.Instance.Render(prefab, Quaternion.identity);

            Container container = prefab.AddComponent<Container>();
            // IsBowl identifies the offering container by this name.
            container.m_name = PrayPal.BowlName;
            container.m_width = 4;
            container.m_height = 1;
            container.m_bkg = chest.m_bkg;
            container.m_privacy = chest.m_privacy;
            container.m_checkGuardStone = chest.m_checkGuardStone;
            container.m_openEffects = chest.m_openEffects;
            container.m_closeEffects = chest.m_closeEffects;
            container.m_discoverStat = chest.m_discoverStat;

            // On each placed instance, PrayPal's Awake looks up this container and the eyes
            // renderer built above.
            prefab.AddComponent<PrayPal>();

            // The recipe costs four carvings and ten resin, both recoverable, with no extra cost
            // per level.
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, new PieceConfig
            {
                Name = "$piece_praypal",
                Description = "$piece_praypal_description",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Requirements = new[]
                {
                    new RequirementConfig(FreyrCarving.PrefabName, 4, 0, true),
                    new RequirementConfig("Resin", 10, 0, true)
                }
            }));

            return prefab;
        }

        private static void AddIdol(Transform model, AssetBundle bundle)
        {
            // The ward stone materials are read before the model's children are destroyed, since
            // they are the source for every copy below.
            Material[] shared = model.GetComponentInChildren<MeshRenderer>().sharedMaterials;

            for (int i = model.childCount - 1; i >= 0; i--)
            {
                Object.DestroyImmediate(model.GetChild(i).gameObject);
            }

            // The idol is parented without keeping its world position, so it takes the model's
            // local frame, and every part gets the model's layer.
            GameObject idol = Object.Instantiate(bundle.LoadAsset<GameObject>(IdolAsset), model, false);
            idol.name = IdolAsset;
            foreach (Transform part in idol.GetComponentsInChildren<Transform>(true))
            {
                part.gameObject.layer = model.gameObject.layer;
            }

            // Weathered oak with its own normal map, built off the ward stone's own material
            // so the effigy takes the game's shading.
            Material wood = CopyMaterial(shared, WardStoneMaterial, "PrayPal_Wood");
            wood.SetTexture("_MainTex", bundle.LoadAsset<Texture2D>("PrayPal_Wood"));
            wood.SetTexture("_BumpMap", bundle.LoadAsset<Texture2D>("PrayPal_Wood_Normal"));

            // The emblem is engraved, not lit.
            Material emblem = CopyMaterial(shared, WardGlowMaterial, EmblemName);
            emblem.SetTexture("_MainTex", bundle.LoadAsset<Texture2D>(EmblemName));
            emblem.SetTexture("_EmissionMap", null);
            emblem.SetColor("_EmissionColor", Color.black);
            emblem.SetTexture("_BumpMap", null);
            emblem.DisableKeyword("_NORMALMAP");
            emblem.DisableKeyword("_EMISSION");

            // The eyes start from the emblem, then regain an emission map. PrayPal.UpdateGlow
            // switches emission on at runtime by keyword and colour.
            Material eyes = new(emblem) { name = EyesName };
            eyes.SetTexture("_MainTex", bundle.LoadAsset<Texture2D>(EyesName));
            eyes.SetTexture("_EmissionMap", bundle.LoadAsset<Texture2D>("PrayPal_Eyes_Glow"));

            Transform body = idol.transform.Find(BodyName);
            body.GetComponent<MeshRenderer>().sharedMaterial = wood;

            // A capsule collider over the carved body.
            Bounds bounds = body.GetComponent<MeshFilter>().sharedMesh.bounds;
            CapsuleCollider collider = body.gameObject.AddComponent<CapsuleCollider>();
            collider.center = bounds.center;
            collider.height = bounds.size.y;
            collider.radius = Mathf.Max(bounds.size.x, bounds.size.z) / 2f;
            idol.transform.Find(EmblemName).GetComponent<MeshRenderer>().sharedMaterial = emblem;
            idol.transform.Find(EyesName).GetComponent<MeshRenderer>().sharedMaterial = eyes;
        }

        private static Material CopyMaterial(Material[] materials, string sourceName, string name)
        {
            // Copies the first material whose name starts with the source name into a new
            // Material, so retexturing leaves the guard stone's own material untouched.
            return new(System.Array.Find(materials, material => material.name.StartsWith(sourceName))) { name = name };
        }
    }

    internal static class DevCommands
    {
        public const bool DestroyUnlocked = false;
    }
}
