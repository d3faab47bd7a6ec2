/*
 * Extends a building piece's support overlap query so that a stacked chest also finds the chest
 * directly beneath it. ReplaceQuery rewrites the single Physics.OverlapBoxNonAlloc call in the
 * method it transpiles into a call to Query, which receives the piece itself as an extra last
 * argument. Query keeps the native hits, then runs its own downward-extended box into a shared
 * scratch array. It appends colliders of chests that Touches confirms sit flush underneath.
 * Touches relies on bounds cached by ChestSnaps, so chests without cached bounds keep the native
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Cofferforge
{
    static class ChestContact
    {
        /// <summary>
        /// Shared scratch buffer for the supplementary query; Query clears the used slots before
        /// returning so no collider references linger between calls.
        /// </summary>
        static readonly Collider[] Nearby = new Collider[128];
        static readonly MethodInfo NativeQuery = AccessTools.Method( typeof(Physics), nameof(Physics.OverlapBoxNonAlloc), new[] { typeof(Vector3), typeof(Vector3), typeof(Collider[]), typeof(Quaternion), typeof(int) } );
        internal static IEnumerable<CodeInstruction> ReplaceQuery( IEnumerable<CodeInstruction> instructions )
        {
            var code = instructions.ToList();
            // Requiring exactly one call makes the transpile fail loudly instead of rewriting the
            // wrong query, or none, when the target's shape differs.
            if( code.Count( i => i.Calls( NativeQuery ) ) != 1 ) throw new InvalidOperationException( "Expected one native support overlap query" );
            foreach( var instruction in code )
            {
                if( !instruction.Calls( NativeQuery ) ) yield return instruction;
                else
                {
                    // The copy keeps the original call's labels and blocks so jumps to it still
                    // land. The call's five arguments stay on the stack, and ldarg.0 pushes the
                    // instance as Query's sixth.
                    yield return new CodeInstruction( instruction ) { opcode = OpCodes.Ldarg_0, operand = null };
                    yield return new CodeInstruction( OpCodes.Call, AccessTools.Method( typeof(ChestContact), nameof(Query) ) );
                }
            }
        }
        internal static int Query( Vector3 center, Vector3 halfSize, Collider[] results, Quaternion rotation, int mask, WearNTear receiver )
        {
            int count = Physics.OverlapBoxNonAlloc( center, halfSize, results, rotation, mask );
            // The native count is returned unchanged when the plugin is not ready, the result
            // array is already full, or the receiver is not a chest with cached bounds.
            if( !Plugin.Ready || count >= results.Length || !ChestSnaps.IsChest( receiver.gameObject ) || !ChestSnaps.CachedBounds( receiver.gameObject, out var receiverBounds ) ) return count;
            if( Vector3.Dot( receiver.transform.up, Vector3.up ) < 0.9999f ) return count;
            // Shifting the centre down 0.5 while growing the half-height by 0.5 keeps the top edge
            // and lowers the bottom by 1 in a level box: centre y 10 with half-height 1 covers
            // 9..11 natively and 8..11 here.
            int nearbyCount = Physics.OverlapBoxNonAlloc( center - Vector3.up * 0.5f, halfSize + Vector3.up * 0.5f, Nearby, rotation, mask );
            // Never trust a truncated supplementary query; fall back to the native result.
            if( nearbyCount == Nearby.Length ) { Array.Clear( Nearby, 0, nearbyCount ); return count; }
            for( int n = 0; n < nearbyCount && count < results.Length; n++ )
            {
                var collider = Nearby[n];
                // Triggers and rigidbody-attached colliders are skipped, so only static solid
                // geometry can count as support.
                if( !collider || collider.isTrigger || collider.attachedRigidbody ) continue;
                var lower = collider.GetComponentInParent<WearNTear>();
                if( !lower || lower == receiver || !ChestSnaps.IsChest( lower.gameObject ) ||
                    !ChestSnaps.CachedBounds( lower.gameObject, out var lowerBounds ) || !Touches( lower.transform, lowerBounds, receiver.transform, receiverBounds ) ) continue;
                bool already = false;
                // A collider already among the native hits is not added a second time.
                for( int owned = 0; owned < count; owned++ ) if( results[owned] == collider ) { already = true; break; }
                if( !already ) results[count++] = collider;
            }
            Array.Clear( Nearby, 0, nearbyCount );
            return count;
        }
        internal static bool Touches( Transform lower, Bounds lb, Transform upper, Bounds ub )
        {
            // Both chests must be upright within the same tolerance Query uses; tilted chests
            // never count as stacked.
            if( Vector3.Dot( lower.up, Vector3.up ) < .9999f || Vector3.Dot( upper.up, Vector3.up ) < .9999f ) return false;
            float lt = lower.TransformPoint( new Vector3( lb.center.x, lb.max.y, lb.center.z ) ).y,
                  ut = upper.TransformPoint( new Vector3( ub.center.x, ub.min.y, ub.center.z ) ).y;
            // The lower chest's top face and the upper chest's bottom face, each taken at its
            // local centre and converted to world height, must lie within 0.025 of each other.
            if( Mathf.Abs( lt - ut ) > .025f ) return false;
            var delta = upper.TransformPoint( ub.center ) - lower.TransformPoint( lb.center ); delta.y = 0;
            // This is a separating-axis test on the four horizontal side axes of both footprints.
            // The vertical part of the centre offset was zeroed, so only the footprints are
            // compared.
            return Overlaps( lower.right, delta, lower, lb, upper, ub ) && Overlaps( lower.forward, delta, lower, lb, upper, ub ) &&
                   Overlaps( upper.right, delta, lower, lb, upper, ub ) && Overlaps( upper.forward, delta, lower, lb, upper, ub );
        }
        static bool Overlaps( Vector3 axis, Vector3 delta, Transform a, Bounds ab, Transform b, Bounds bb )
        {
            float ra = Mathf.Abs( Vector3.Dot( axis, a.TransformVector( Vector3.right * ab.extents.x ) ) ) + Mathf.Abs( Vector3.Dot( axis, a.TransformVector( Vector3.forward * ab.extents.z ) ) );
            float rb = Mathf.Abs( Vector3.Dot( axis, b.TransformVector( Vector3.right * bb.extents.x ) ) ) + Mathf.Abs( Vector3.Dot( axis, b.TransformVector( Vector3.forward * bb.extents.z ) ) );
            // Footprints must overlap by more than 0.01 along the axis. For two aligned boxes 1
            // unit wide (ra = rb = 0.5), centres 0.98 apart pass but centres 0.995 apart do not,
            // so edge contact alone is rejected.
            return Mathf.Abs( Vector3.Dot( axis, delta ) ) < ra + rb - .01f;
        }
    }
}
