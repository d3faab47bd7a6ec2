/*
 * Registers the ward as a new building piece when the network scene wakes. It clones the basic
 * chest into an inactive holder and strips the clone's visuals, colliders, snap points, effects
 * and default loot. It then sizes the inventory from the largest chest prefab, sets the name,
 * costs and icon, and attaches the FullaArt model and three box colliders. Finally it adds the
 * piece to the scene's prefab tables under its stable id hash. Current keeps the asset owner so
 * the hammer can be given the piece then and again whenever the object database wakes or is
 * copied.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using HarmonyLib;
using UnityEngine;
namespace Cofferforge
{
    internal static class FullaRegistration
    {
        internal const string Id = "Cofferforge_FullaWard", Label = "Fulla's Ward";
        internal static readonly Vector3 CofferCenter = FullaArt.CofferCenter;
        internal static FullaSceneAssets Current;
        /// <summary>
        /// Recognises wards by the prefab hash stored in the networked object, so a missing or
        /// invalid view means the container is not a ward.
        /// </summary>
        internal static bool IsWard(Container c) { if (!c) return false; ZNetView view = c.GetComponent<ZNetView>(); return view && view.IsValid() && view.GetZDO().GetPrefab() == Id.GetStableHashCode(); }
        /// <summary>
        /// Converts the local coffer centre to world space, so the placed piece's position and
        /// rotation are respected.
        /// </summary>
        internal static float DistanceToCoffer(Container c, Vector3 eye) { return Vector3.Distance(eye, c.transform.TransformPoint(CofferCenter)); }
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene
        {
            /// <summary>
            /// The item lookup may yield null; the caller abandons the whole registration if any
            /// cost has no item.
            /// </summary>
            private static Piece.Requirement Cost(ZNetScene scene, string id, int quantity) { return new Piece.Requirement { m_resItem=scene.GetPrefab(id)?.GetComponent<ItemDrop>(), m_amount=quantity, m_recover=true }; }
            private static void Shape(GameObject ward, int layer, Vector3 center, Vector3 size)
            {
                GameObject area = new GameObject("Fulla interaction") { layer=layer }; area.transform.SetParent(ward.transform, false);
                BoxCollider box = area.AddComponent<BoxCollider>(); box.center=center; box.size=size;
            }
            static void Postfix(ZNetScene __instance, Dictionary<int, GameObject> ___m_namedPrefabs)
            {
                if (!Plugin.Ready) return;
                GameObject template = __instance.GetPrefab("piece_chest");
                GameObject hammer = __instance.GetPrefab("Hammer");
                if (!template) { Debug.LogWarning("[Cofferforge] Missing Fulla template"); return; }
                // Skips when a prefab with this id hash is already registered, so a second scene
                // Awake adds no duplicate.
                if (___m_namedPrefabs.ContainsKey(Id.GetStableHashCode())) return;
                // Gathers every chest-prefixed piece prefab that has a container, so the ward can
                // be sized from the biggest of them.
                var containers = __instance.m_prefabs.Where(p => p && p.name.StartsWith("piece_chest", StringComparison.Ordinal) && p.GetComponent<Piece>()).Select(p => p.GetComponent<Container>()).Where(c => c).ToArray();
                if (containers.Length == 0) { Debug.LogWarning("[Cofferforge] No vanilla storage found for Fulla"); return; }
                int width = containers.Max(c => c.m_width);
                // Width and slot count are separate maxima and may come from different chests.
                int slots = containers.Max(c => c.m_width * c.m_height);
                Piece.Requirement[] costs = { Cost(__instance,"FineWood",20), Cost(__instance,"Iron",10), Cost(__instance,"AncientSeed",1) };
                if (costs.Any(x => !x.m_resItem)) { Debug.LogWarning("[Cofferforge] Fulla cost prefab missing: " + string.Join(",", costs.Select(x=>x.m_resItem?x.m_resItem.name:"missing"))); return; }
                // The holder is inactive, so the clone under it stays inactive in the hierarchy
                // and its components do not start while it serves as a template.
                GameObject storage = new GameObject("Fulla's Ward Prefab Storage"); storage.SetActive(false); storage.transform.SetParent(__instance.transform, false);
                var owner = __instance.gameObject.AddComponent<FullaSceneAssets>(); owner.Holder = storage;
                try
                {
                    GameObject ward = UnityEngine.Object.Instantiate(template, storage.transform, false); ward.name = Id;
                    Piece piece = ward.GetComponent<Piece>(); WearNTear wear = ward.GetComponent<WearNTear>(); Container box = ward.GetComponent<Container>();
                    Collider[] cols = ward.GetComponentsInChildren<Collider>(true);
                    // The new parts take the layer of the first solid collider, or the template's
                    // layer if there is none.
                    int layer = (cols.FirstOrDefault(c => !c.isTrigger)?.gameObject.layer) ?? template.layer;
                    // Disabling the template's own colliders and renderers and untagging its snap
                    // points leaves only the added model and boxes active.
                    foreach (Collider c in cols) c.enabled = false;
                    foreach (Renderer r in ward.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                    foreach (Transform t in ward.GetComponentsInChildren<Transform>(true)) if (t.CompareTag("snappoint")) t.tag="Untagged";
                    wear.m_new=null; wear.m_worn=null; wear.m_broken=null; box.m_open=null; box.m_closed=null; box.m_defaultItems=null; box.m_checkGuardStone=true;
                    // Height is the largest slot count divided by the width, plus one. If the
                    // widest chest is 8 wide and the largest holds 32 slots, the ward gets 8 by 5,
                    // which is 40 slots.
                    box.m_width=width; box.m_height=(slots/width)+1; box.m_name=Label; piece.m_name=Label;
                    piece.m_description="A shared drop-off coffer. Deposit your haul and close it to sort into nearby matching chests. Build more than 12 m from other Fulla wards."; piece.m_resources=costs;
                    Sprite icon=owner.LoadIcon(); if(icon) piece.m_icon=icon;
                    GameObject part=new GameObject("Fulla - carved wood and coffer"); part.transform.SetParent(ward.transform,false); part.layer=layer;
                    // Every asset FullaArt creates is handed to the owner component.
                    foreach(UnityEngine.Object art in FullaArt.Build(part)) owner.Own(art);
                    Shape(ward,layer,FullaArt.CofferCenter,FullaArt.CofferSize);                       // Coffer opens here
                    Shape(ward,layer,new Vector3(0f,.21f,.11f),new Vector3(1.25f,.42f,.98f));          // shallow raised table-mat base
                    Shape(ward,layer,FullaArt.StatueCenter,FullaArt.StatueSize);                       // opens the coffer
                    // Activates the ward itself; through its holder it stays inactive in the
                    // hierarchy.
                    ward.SetActive(true);
                    // Adds the ward to both the hash lookup and the prefab list, keyed by the same
                    // hash checked above.
                    owner.Prefab=ward; ___m_namedPrefabs.Add(Id.GetStableHashCode(),ward); __instance.m_prefabs.Add(ward); Current=owner;
                    RegisterHammer(ObjectDB.instance);
                    // When the scene has a hammer prefab, that prefab is passed to AddHammer as
                    // well as the one from the object database.
                    if(hammer) owner.AddHammer(hammer);
                    Debug.Log("[Cofferforge] Fulla's Ward registered with "+box.m_width*box.m_height+" slots; largest vanilla baseline "+slots+".");
                }
                catch(Exception e){ UnityEngine.Object.Destroy(owner); Debug.LogError("[Cofferforge] Fulla Ward registration failed: "+e); }
            }
        }
        /// <summary>
        /// Needs both a registered ward and a database; the Awake and CopyOtherDB postfixes call it
        /// again so the hammer gets the piece whenever the database is rebuilt.
        /// </summary>
        private static void RegisterHammer(ObjectDB db) { if(Current&&db) Current.AddHammer(db.GetItemPrefab("Hammer")); }
        [HarmonyPatch(typeof(ObjectDB), "Awake")] private static class Database { static void Postfix(ObjectDB __instance) { RegisterHammer(__instance); } }
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")] private static class DatabaseCopy { static void Postfix(ObjectDB __instance) { RegisterHammer(__instance); } }
    }
}
