/*
 * Recognises the stock chest prefabs and gives each one an eight-corner box of snap points built
 * from its own collision bounds. On Piece Awake, Add checks IsChest, measures the chest with
 * TryBounds in its local space, caches those bounds and parents one tagged child at each corner.
 * ChestContact reads the cached bounds through CachedBounds. Piece destruction drops the cache
 * entries through Forget, and RemoveAll destroys any surviving children and empties both tables.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Cofferforge
{
    /// <summary>
    /// Cofferforge-owned disposable proximity proxies. Native colliders, targetable children and the
    /// object's proprietary identity remain untouched. Generated children use an ordinary snap tag for
    /// planned-piece discovery; they contain no behaviour and are removed when their owning piece is destroyed.
    /// </summary>
    static class ChestSnaps
    {
        internal const string Prefix = "Cofferforge ";
        /// <summary>
        /// Maps each prefab name to the piece display token it must carry; IsChest requires both to
        /// match.
        /// </summary>
        static readonly Dictionary<string,string> Names = new Dictionary<string,string>( System.StringComparer.Ordinal ){
            {"piece_chest_wood","$piece_chestwood"}, {"piece_chest","$piece_chest"}, {"piece_chest_private","$piece_chestprivate"},
            {"piece_chest_blackmetal","$piece_chestblackmetal"}, {"piece_chest_grausten","$piece_chestgrausten"},
            {"piece_chest_barrel","$piece_chestbarrel"}, {"piece_chest_warderobe","$piece_chestwarderobe"} };
        /// <summary>
        /// Owned and ClosedBounds are keyed by the same pieces and are always added, removed and
        /// cleared together.
        /// </summary>
        static readonly Dictionary<Piece,List<Transform>> Owned = new Dictionary<Piece,List<Transform>>();
        static readonly Dictionary<Piece,Bounds> ClosedBounds = new Dictionary<Piece,Bounds>();
        internal static bool IsChest( GameObject go )
        {
            if( !go ) return false;
            // Instantiated objects carry a "(Clone)" suffix, which is cut off by its 7 characters:
            // "piece_chest(Clone)" becomes "piece_chest".
            string name = go.name.EndsWith("(Clone)", System.StringComparison.Ordinal) ? go.name.Substring(0,go.name.Length-7) : go.name;
            if( !Names.TryGetValue(name,out var displayName) ) return false;
            var piece = go.GetComponent<Piece>(); // require Valheim's exact object identity, not merely a similar component set
            // The piece must also be enabled, list build resources, and have both a Container and
            // a WearNTear.
            return piece && piece.m_enabled && piece.m_name == displayName && go.GetComponent<Container>() && go.GetComponent<WearNTear>() && piece.m_resources != null && piece.m_resources.Length > 0;
        }
        internal static void Add( Piece piece )
        {
            // A piece already in Owned is ignored, so repeat calls add no second set of corners.
            if( !Plugin.Ready || !IsChest( piece.gameObject ) || Owned.ContainsKey( piece ) ) return;
            if( !TryBounds( piece.transform, out var bounds ) ) return; // no wedge on unknown geometry
            var points = new List<Transform>(8); Owned.Add(piece,points); ClosedBounds.Add(piece,bounds);
            // The eight corners are generated in y, x, z order. For y = 1, x = 1, z = 0 the child
            // is named "Cofferforge top 1/0" and sits at (max.x, max.y, min.z).
            for( int y = 0; y < 2; y++ ) for( int x = 0; x < 2; x++ ) for( int z = 0; z < 2; z++ )
            {
                var go = new GameObject(Prefix + (y==0?"bottom":"top") + " " + x + "/" + z);
                // Parenting without keeping the world position makes the localPosition below lie
                // in the chest's own space, where the bounds were measured.
                go.transform.SetParent(piece.transform,false);
                go.transform.localPosition = new Vector3(x==0?bounds.min.x:bounds.max.x,y==0?bounds.min.y:bounds.max.y,z==0?bounds.min.z:bounds.max.z);
                go.tag = "snappoint"; points.Add(go.transform);
            }
        }
        /// <summary>
        /// Walks from node up to, but not including, root and fails on any object that is switched
        /// off itself. This excludes inactive branches even though the component searches include
        /// inactive objects.
        /// </summary>
        static bool ActiveUnder(Transform node, Transform root){ for(Transform t=node;t && t!=root;t=t.parent){ if(!t.gameObject.activeSelf)return false;} return true; }
        internal static bool TryBounds( Transform root, out Bounds result )
        {
            result = default(Bounds); bool found=false;
            foreach( var collider in root.GetComponentsInChildren<Collider>(true) )
            {
                // Disabled colliders, triggers and colliders in inactive branches do not shape the
                // bounds.
                if( !collider.enabled || collider.isTrigger || !ActiveUnder(collider.transform,root)) continue;
                // Box and mesh colliders are merged in root space; any other collider type makes
                // the whole measurement fail.
                if( collider is BoxCollider box ) Include(root,box.transform,new Bounds(box.center,box.size),ref result,ref found);
                else if( collider is MeshCollider mesh && mesh.sharedMesh ) Include(root,mesh.transform,mesh.sharedMesh.bounds,ref result,ref found);
                else return false; // undeclared collider volume: preserve vanilla only
            }
            if( !found ) return false; // non-collider visuals deliberately ambiguous
            // Once collision geometry exists, active meshes may enlarge the box further.
            foreach( var filter in root.GetComponentsInChildren<MeshFilter>(true) )
                if( filter.sharedMesh && ActiveUnder(filter.transform,root) ) Include(root,filter.transform,filter.sharedMesh.bounds,ref result,ref found);
            // Each axis must exceed 0.1 and stay below 10, so a 2×1×1 chest passes while a flat or
            // oversized result is refused.
            var size = result.size; return size.x>.1f && size.y>.1f && size.z>.1f && size.x<10 && size.y<10 && size.z<10;
        }
        static void Include(Transform root,Transform child,Bounds local,ref Bounds result,ref bool found)
        {
            // The three low bits of i choose min or max on x, y and z in turn: i = 5 gives (max.x,
            // min.y, max.z).
            for( int i = 0; i < 8; i++ )
            {
                var p = new Vector3( (i&1)==0 ? local.min.x : local.max.x, (i&2)==0 ? local.min.y : local.max.y, (i&4)==0 ? local.min.z : local.max.z );
                // Corners go from the child's space through world space into root space, so
                // rotated or scaled children still fit.
                p = root.InverseTransformPoint(child.TransformPoint(p));
                if(!found)
                {
                    // The first corner seeds a zero-size box that later corners grow.
                    result=new Bounds(p,Vector3.zero);
                    found=true;
                }
                else result.Encapsulate( p );
            }
        }
        internal static bool CachedBounds(GameObject go, out Bounds bounds)
        {
            bounds = default(Bounds);
            var piece = go.GetComponent<Piece>();
            // Bounds exist only for pieces that Add accepted and Forget has not yet removed.
            return piece && ClosedBounds.TryGetValue(piece,out bounds);
        }
        /// <summary>
        /// Drops only the cache entries; the corner children belong to the piece being destroyed.
        /// </summary>
        internal static void Forget( Piece piece ) { Owned.Remove( piece ); ClosedBounds.Remove( piece ); }
        internal static void RemoveAll()
        {
            // Corners that have already been destroyed fail the Unity null check and are skipped.
            foreach( var pair in Owned ) foreach( var point in pair.Value ) if( point ) Object.Destroy( point.gameObject );
            Owned.Clear(); ClosedBounds.Clear();
        }
    }
    /// <summary>
    /// Add runs for every piece that wakes; non-chests are filtered out there.
    /// </summary>
    [HarmonyPatch( typeof(Piece), "Awake" )] static class PieceAwakePatch { static void Postfix( Piece __instance ) => ChestSnaps.Add( __instance ); }
    /// <summary>
    /// Runs as a prefix, so the entries are dropped before the vanilla OnDestroy body runs.
    /// </summary>
    [HarmonyPatch( typeof(Piece), "OnDestroy" )] static class PieceDestroyPatch { static void Prefix( Piece __instance ) => ChestSnaps.Forget( __instance ); }
}
