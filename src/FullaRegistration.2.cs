/*
 * Registers Fulla's Ward as a buildable piece when the network scene wakes. It clones the basic
 * chest prefab and hides the clone's own renderers, colliders and snap points. The inventory is
 * sized from the vanilla chests, and the generated model plus three box colliders are attached.
 * The clone sits under an inactive holder as a dormant template and is added to the scene's prefab
 * list and hash lookup. Both the scene patch and the ObjectDB patches call RegisterHammer, which
 * acts only once both the assets and the database exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Cofferforge.V0_2_2;

internal static class FullaRegistration
{
    internal const string Id = "Cofferforge_FullaWard";
    internal const string Label = "Fulla's Ward";
    internal static FullaSceneAssets Current;
    internal static readonly Vector3 CofferCenter = FullaArt.CofferCenter;

    /// <summary>
    /// Recognizes a placed ward by the prefab hash in its network data, the same hash the prefab is
    /// registered under; containers without a valid ZNetView never match.
    /// </summary>
    internal static bool IsWard(Container c)
    {
        if (!c) return false;
        var view = c.GetComponent<ZNetView>();
        return view && view.IsValid() && view.GetZDO().GetPrefab() == Id.GetStableHashCode();
    }

    internal static float DistanceToCoffer(Container c, Vector3 eye)
    {
        // Transforms the coffer center into world space, so the result follows the ward's
        // position, rotation and scale.
        return Vector3.Distance(eye, c.transform.TransformPoint(CofferCenter));
    }

    private static Piece.Requirement Cost(ZNetScene scene, string id, int quantity)
    {
        // A missing item prefab leaves m_resItem null; the scene postfix checks for this and
        // aborts registration.
        return new Piece.Requirement
        {
            m_resItem = scene.GetPrefab(id)?.GetComponent<ItemDrop>(),
            m_amount = quantity, m_recover = true
        };
    }

    private static void Shape(GameObject ward, int layer, Vector3 center, Vector3 size)
    {
        // Each call adds its own child with a solid box on the ward's layer, taking over from the
        // template colliders that registration disables.
        var area = new GameObject("Fulla interaction") { layer = layer };
        area.transform.SetParent(ward.transform, false);
        var c = area.AddComponent<BoxCollider>();
        c.center = center;
        c.size = size;
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class Scene
    {
        private static void Postfix(ZNetScene __instance,
            Dictionary<int, GameObject> ___m_namedPrefabs)
        {
            if (!Plugin.Ready) return;
            var template = __instance.GetPrefab("piece_chest");
            var hammer = __instance.GetPrefab("Hammer");
            if (!template) { Debug.LogWarning("[Cofferforge] Missing Fulla template"); return; }
            // Stops a repeated scene wake from registering the prefab twice; the Add below would
            // throw on a duplicate key.
            if (___m_namedPrefabs.ContainsKey(Id.GetStableHashCode())) return;
            // Only chest pieces that have both Piece and Container components count toward the
            // size baseline.
            var storage = __instance.m_prefabs
                .Where(p => p && p.name.StartsWith("piece_chest", StringComparison.Ordinal) &&
                       p.GetComponent<Piece>())
                .Select(p => p.GetComponent<Container>()).Where(c => c).ToArray();
            if (storage.Length == 0)
            {
                Debug.LogWarning("[Cofferforge] No vanilla storage found for Fulla");
                return;
            }
            // The ward takes the widest row and the largest slot count plus one row. With a widest
            // chest of 8 and a largest of 8×4 = 32, the height is 32/8+1 = 5, giving 40 slots.
            int width = storage.Max(c => c.m_width), size = storage.Max(c => c.m_width * c.m_height);
            var cost = new[]
            {
                Cost(__instance, "FineWood", 20), Cost(__instance, "Iron", 10),
                Cost(__instance, "AncientSeed", 1)
            };
            if (cost.Any(x => !x.m_resItem))
            {
                Debug.LogWarning("[Cofferforge] Fulla cost prefab missing: " +
                    string.Join(",", cost.Select(x => x.m_resItem ? x.m_resItem.name : "missing")));
                return;
            }
            // Keeping the clone under an inactive parent stops it from running or appearing in the
            // world while it serves as a template.
            var hiddenParent = new GameObject("Fulla's Ward Prefab Storage");
            hiddenParent.SetActive(false);
            hiddenParent.transform.SetParent(__instance.transform, false);
            var assets = __instance.gameObject.AddComponent<FullaSceneAssets>();
            assets.Holder = hiddenParent;
            try
            {
                var ward = UnityEngine.Object.Instantiate(template, hiddenParent.transform, false);
                ward.name = Id;
                var piece = ward.GetComponent<Piece>();
                var wear = ward.GetComponent<WearNTear>();
                var container = ward.GetComponent<Container>();
                var visualColliders = ward.GetComponentsInChildren<Collider>(true);
                // Uses the first solid collider's layer so the new colliders are hit like the
                // original; falls back to the template's layer.
                var wardLayer = visualColliders.FirstOrDefault(c => !c.isTrigger)?.gameObject.layer ?? template.layer;
                foreach (var old in visualColliders) old.enabled = false;
                foreach (var visual in ward.GetComponentsInChildren<Renderer>(true)) visual.enabled = false;
                // Untagging snap points stops other pieces from snapping to the hidden chest
                // geometry.
                foreach (var point in ward.GetComponentsInChildren<Transform>(true))
                    if (point.CompareTag("snappoint")) point.tag = "Untagged";
                wear.m_new = null; wear.m_worn = null; wear.m_broken = null;
                container.m_open = null; container.m_closed = null;
                container.m_defaultItems = null; container.m_checkGuardStone = true;
                container.m_width = width; container.m_height = size / width + 1;
                container.m_name = Label; piece.m_name = Label;
                piece.m_description = "A shared drop-off coffer. Deposit your haul and close it to sort into nearby matching chests.";
                piece.m_resources = cost;
                var loadedIcon = assets.LoadIcon();
                if (loadedIcon) piece.m_icon = loadedIcon;
                var authored = new GameObject("Fulla - carved wood and coffer");
                authored.transform.SetParent(ward.transform, false);
                authored.layer = wardLayer;
                // The assets component takes over every generated asset; if Build throws, it has
                // already destroyed its own objects.
                foreach (var item in FullaArt.Build(authored)) assets.Own(item);
                FullaRegistration.Shape(ward, wardLayer, FullaRegistration.CofferCenter, FullaArt.CofferSize);
                FullaRegistration.Shape(ward, wardLayer, new Vector3(0f, .21f, .11f), new Vector3(1.25f, .42f, .98f));
                FullaRegistration.Shape(ward, wardLayer, FullaArt.StatueCenter, FullaArt.StatueSize);
                // The clone is active itself but stays inactive in the hierarchy because its
                // parent is inactive.
                ward.SetActive(true);
                assets.Prefab = ward;
                ___m_namedPrefabs.Add(Id.GetStableHashCode(), ward);
                __instance.m_prefabs.Add(ward);
                // Current must be set before RegisterHammer, which does nothing while it is unset.
                Current = assets;
                RegisterHammer(ObjectDB.instance);
                if (hammer) assets.AddHammer(hammer);
                Debug.Log("[Cofferforge] Fulla's Ward registered with " +
                    (container.m_width * container.m_height) + " slots; largest vanilla baseline " + size + ".");
            }
            catch (Exception exception)
            {
                // Removes the assets component and logs the error, so scene startup carries on
                // without the ward.
                UnityEngine.Object.Destroy(assets);
                Debug.LogError("[Cofferforge] Fulla Ward registration failed: " + exception);
            }
        }
    }

    private static void RegisterHammer(ObjectDB db)
    {
        if (Current && db) Current.AddHammer(db.GetItemPrefab("Hammer"));
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class Database
    {
        /// <summary>
        /// Repeats the hammer registration once the item database wakes, for when the scene
        /// registered first.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            RegisterHammer(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    private static class DatabaseCopy
    {
        /// <summary>
        /// Repeats the hammer registration after the database copies another database's contents.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            RegisterHammer(__instance);
        }
    }
}
