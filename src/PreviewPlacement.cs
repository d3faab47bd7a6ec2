/*
 * Lets a chest ghost sit squarely on top of, or flush beside, another chest. ReplaceFinder routes
 * the placement snap search through FindForPlacement, which moves the ghost and then runs the
 * native search. It also routes the Piece.m_notOnTiltingSurface read through KeepTiltRestriction,
 * which lifts that restriction when the ghost is aimed at a chest's side. Neither adds anything
 * while Plugin.Ready is false, a manual snap point is chosen, or the ghost is not an upright chest
 * with cached bounds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Cofferforge
{
    internal static class PreviewPlacement
    {
        private static readonly MethodInfo NativeFind = AccessTools.Method(typeof(Player), "FindClosestSnapPoints");
        private static readonly FindSnap Find = AccessTools.MethodDelegate<FindSnap>(NativeFind);
        private static readonly RayTest Ray = AccessTools.MethodDelegate<RayTest>(AccessTools.Method(typeof(Player), "PieceRayTest"));
        private static readonly AccessTools.FieldRef<Player, int> Manual = AccessTools.FieldRefAccess<Player, int>("m_manualSnapPoint");
        private static readonly AccessTools.FieldRef<Player, bool> Alt = AccessTools.FieldRefAccess<Player, bool>("m_altPlace");
        private static readonly FieldInfo TiltRestriction = AccessTools.Field(typeof(Piece), nameof(Piece.m_notOnTiltingSurface));
        /// <summary>
        /// Same parameters as the native instance method with the player first, so the call site
        /// can switch to static FindForPlacement without touching the stack.
        /// </summary>
        private delegate bool FindSnap(Player player, Transform ghost, float distance,
            out Transform source, out Transform target, List<Piece> pieces);
        private delegate bool RayTest(Player player, out Vector3 point, out Vector3 normal,
            out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water);

        internal static IEnumerable<CodeInstruction> ReplaceFinder(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            // Any count other than one throws, so patching fails rather than rewriting an
            // unexpected body.
            if (list.Count(i => i.Calls(NativeFind)) != 1)
                throw new System.InvalidOperationException("Expected one native placement snap search");
            if (list.Count(i => i.opcode == OpCodes.Ldfld && object.Equals(i.operand, TiltRestriction)) != 1)
                throw new System.InvalidOperationException("Expected one native tilt restriction read");
            foreach (var instruction in list)
            {
                if (instruction.opcode == OpCodes.Ldfld && object.Equals(instruction.operand, TiltRestriction))
                {
                    // The Piece is already on the stack; loading the player and calling
                    // KeepTiltRestriction(piece, player) leaves a bool where the field value was,
                    // and the copy keeps jump labels.
                    yield return new CodeInstruction(instruction) { opcode = OpCodes.Ldarg_0, operand = null };
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PreviewPlacement), nameof(KeepTiltRestriction)));
                }
                else
                    yield return instruction.Calls(NativeFind)
                        ? new CodeInstruction(instruction) { opcode = OpCodes.Call, operand = AccessTools.Method(typeof(PreviewPlacement), nameof(FindForPlacement)) }
                        : instruction;
            }
        }

        internal static bool KeepTiltRestriction(Piece piece, Player player)
        {
            if (!piece.m_notOnTiltingSurface) return false;
            // A dot of 0.9999 with world up allows under about 0.8 degrees of tilt.
            if (!Plugin.Ready || Manual(player) >= 0 || !ChestSnaps.IsChest(piece.gameObject)
                || !ChestSnaps.CachedBounds(piece.gameObject, out Bounds bounds)
                || Vector3.Dot(piece.transform.up, Vector3.up) < 0.9999f) return true;
            // A non-classic gamepad uses the player's alt-place flag; otherwise keyboard AltPlace,
            // or JoyAltPlace without JoyRotate. Holding it keeps the restriction.
            if (ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? Alt(player) : ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace") && !ZInput.GetButton("JoyRotate"))
                return true;
            return !Ray(player, out Vector3 point, out Vector3 normal, out Piece hit, out _, out _,
                    piece.m_waterPiece || piece.m_noInWater) || !hit || !ChestSnaps.IsChest(hit.gameObject)
                || !ChestSnaps.CachedBounds(hit.gameObject, out Bounds target)
                || Vector3.Dot(hit.transform.up, Vector3.up) <= 0.9999f || Mathf.Abs(normal.y) > 0.5f;
        }

        internal static bool FindForPlacement(Player player, Transform ghost, float distance,
            out Transform source, out Transform target, List<Piece> pieces)
        {
            if (Plugin.Ready && Manual(player) < 0
                && ChestSnaps.IsChest(ghost.gameObject)
                && ChestSnaps.CachedBounds(ghost.gameObject, out Bounds bounds)
                && Vector3.Dot(ghost.up, Vector3.up) > 0.9999f)
            {
                var piece = ghost.GetComponent<Piece>();
                if (Ray(player, out Vector3 point, out Vector3 normal,
                        out Piece hit, out Heightmap _, out Collider _,
                        piece.m_waterPiece || piece.m_noInWater))
                {
                    bool snappable = hit
                        && ChestSnaps.IsChest(hit.gameObject)
                        && Vector3.Dot(hit.transform.up, Vector3.up) > 0.9999f;
                    bool top = snappable && normal.y > 0.5f;
                // A chest's top face, or any nearly level surface, seats the ghost on that point.
                if (top || normal.y > 0.9999f)
                {
                    // On a chest the height comes from its bounds, not the ray point, so the ghost
                    // sits on the lid.
                    if (top && ChestSnaps.CachedBounds(hit.gameObject, out Bounds hitBounds))
                        point.y = hit.transform.TransformPoint(new Vector3(hitBounds.center.x, hitBounds.max.y, hitBounds.center.z)).y;
                    ghost.position = point - ghost.TransformVector(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
                }
                else if (snappable && Mathf.Abs(normal.y) <= 0.5f
                    && ChestSnaps.CachedBounds(hit.gameObject, out Bounds hitBounds))
                {
                    var local = hit.transform.InverseTransformDirection(normal);
                    // Takes whichever local x or z axis is closest to the face normal, so a hit
                    // near a corner still picks one face.
                    var side = Mathf.Abs(local.x) >= Mathf.Abs(local.z)
                        ? Vector3.right * Mathf.Sign(local.x) : Vector3.forward * Mathf.Sign(local.z);
                    var worldSide = hit.transform.TransformDirection(side).normalized;
                    float outward = Mathf.Abs(Vector3.Dot(worldSide, hit.transform.TransformVector(Vector3.Scale(side, hitBounds.extents))));
                    // Sums the ghost's x and z extents along that side, so any yaw reaches
                    // correctly: hit extent 1.0 and aligned ghost extents 0.8 by 0.5 put the
                    // centres 1.8 apart.
                    float inward = Mathf.Abs(Vector3.Dot(worldSide, ghost.TransformVector(Vector3.right * bounds.extents.x)))
                        + Mathf.Abs(Vector3.Dot(worldSide, ghost.TransformVector(Vector3.forward * bounds.extents.z)));
                    point = hit.transform.TransformPoint(hitBounds.center) + worldSide * (outward + inward);
                    // Aligns both bottoms rather than using the ray height.
                    point.y = hit.transform.TransformPoint(new Vector3(hitBounds.center.x, hitBounds.min.y, hitBounds.center.z)).y;
                    ghost.position = point - ghost.TransformVector(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
                }
                }
            }
            // Snap results still come from the native search, now run with the ghost in its
            // adjusted position.
            return Find(player, ghost, distance, out source, out target, pieces);
        }
    }
}
