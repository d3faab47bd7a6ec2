/*
 * Moves items out of a ward coffer into nearby chests when the local player closes it. The
 * SetInUse postfix calls Sort, which gathers chests around the ward and lets BindSigns tag them
 * with categories from nearby signs. Sort then sends each ward stack first to chests already
 * holding that prefab and then to chests whose sign category the rules match. Move does each
 * transfer, topping up matching stacks before using empty slots, and write and lock access are
 * checked again before every write. The static running flag keeps a second sort from starting
 * while one is in progress.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Cofferforge
{
    internal static class FullaSorting
    {
        /// <summary>
        /// Sort compares squared distances, so chests up to 144 squared units away are used.
        /// </summary>
        internal const float Radius = 12.0f;
        /// <summary>
        /// Largest BindSigns score, measured in the chest's local space, at which a sign still
        /// attaches.
        /// </summary>
        private const float SignDistance = 0.4f;
        /// <summary>
        /// Lead the best score needs over the runner-up; a smaller gap leaves the sign unattached.
        /// </summary>
        private const float Ambiguity = 0.07f;
        private static readonly MethodInfo Refresh = AccessTools.Method(typeof(Container), "CheckForChanges");
        private static bool running;

        /// <summary>
        /// Moved counts units; Left counts item stacks still in the ward.
        /// </summary>
        internal struct Result
        {
            internal int Moved;
            internal int Left;
        }

        /// <summary>
        /// Per-sort record for one chest; Category and ConflictingSigns come only from BindSigns,
        /// and Distance is squared.
        /// </summary>
        private sealed class Chest
        {
            internal Container Container;
            internal Bounds LocalBounds;
            internal bool HasBounds;
            internal bool ConflictingSigns;
            internal string Category;
            internal float Distance;
        }

        /// <summary>
        /// Returns zeros without moving anything unless the ward is registered, writable here,
        /// within 4 units of the eye point, and passes both lock checks for the player.
        /// </summary>
        internal static Result Sort(Container ward, Player player)
        {
            Result result = new Result();
            if (!FullaRegistration.IsWard(ward) || !player || !CanWrite(ward)
                || FullaRegistration.DistanceToCoffer(ward, player.GetEyePoint()) > 4.0f)
                return result;
            long actor = player.GetPlayerID();
            Vector3 origin = ward.transform.position;
            if (!ChestLocks.BaseAccess(ward, actor) || !ChestLocks.WardAccess(ward, actor))
                return result;
            var source = ward.GetInventory();
            if (source.GetAllItems().Count == 0) return result;
            // With no ruleset, rules stays null, bounds and signs are skipped, and only the
            // exact-prefab pass runs.
            FullaRules.TryGet(out FullaRuleset rules);

            var all = new List<Chest>();
            // 196 is 14 squared, so signs can bind to chests slightly beyond Radius; the filter
            // below then drops those chests.
            foreach (var piece in WearNTear.GetAllInstances())
            {
                if (!piece || (piece.transform.position - origin).sqrMagnitude > 196f
                    || !ChestSnaps.IsChest(piece.gameObject)) continue;
                var container = piece.GetComponent<Container>();
                if (!container || container == ward || container.GetInventory() == null) continue;
                var chest = new Chest { Container = container };
                chest.Distance = (container.transform.position - origin).sqrMagnitude;
                if (rules != null)
                    chest.HasBounds = ChestSnaps.TryBounds(piece.transform, out chest.LocalBounds);
                all.Add(chest);
            }
            if (rules != null)
                BindSigns(all, rules, origin);
            // Nearest first; equal distances fall back to ordinal ZDO id text, so ties do not
            // depend on enumeration order.
            var chests = all.Where(chest => chest.Distance <= Radius * Radius && CanAccess(chest.Container, actor))
                .OrderBy(chest => chest.Distance)
                .ThenBy(chest => chest.Container.GetComponent<ZNetView>().GetZDO().m_uid.ToString(),
                    System.StringComparer.Ordinal)
                .ToArray();
            foreach (var chest in chests) Refresh.Invoke(chest.Container, null);
            // A snapshot, because Move removes items from the source inventory while this loop
            // runs.
            foreach (var item in source.GetAllItemsInGridOrder().ToArray())
            {
                string prefab = Prefab(item);
                if (prefab == null || item.m_stack <= 0) continue;
                var visited = new HashSet<Chest>();
                foreach (var chest in chests)
                {
                    if (!CanAccess(chest.Container, actor)) continue;
                    // Matches on prefab name only; if no stack there is mergeable, Move puts the
                    // item in an empty slot instead.
                    bool exact = chest.Container.GetInventory().GetAllItems()
                        .Any(existing => System.StringComparer.Ordinal.Equals(Prefab(existing), prefab));
                    if (!exact) continue;
                    visited.Add(chest);
                    result.Moved += Move(ward, source, chest.Container, item, actor);
                    if (item.m_stack == 0) break;
                }
                if (item.m_stack == 0 || rules == null) continue;
                foreach (var chest in chests)
                {
                    // A chest with signs naming two different categories takes nothing in this
                    // pass.
                    if (visited.Contains(chest) || chest.ConflictingSigns || !rules.Matches(chest.Category, prefab)) continue;
                    result.Moved += Move(ward, source, chest.Container, item, actor);
                    if (item.m_stack == 0) break;
                }
            }
            result.Left = source.GetAllItems().Count;
            return result;
        }

        private static bool CanWrite(Container c)
        {
            if (!c || c.IsInUse() || c.GetInventory() == null) return false;
            var view = c.GetComponent<ZNetView>();
            return view && view.IsValid() && view.IsOwner();
        }

        private static bool CanAccess(Container c, long actor)
        {
            return CanWrite(c) && ChestLocks.BaseAccess(c, actor) && ChestLocks.WardAccess(c, actor)
                && ChestLocks.AllowsAutomatic(c, actor);
        }

        /// <summary>
        /// Strips a trailing "(Clone)", 7 characters, so "Wood(Clone)" gives "Wood"; null when
        /// there is no item or drop prefab.
        /// </summary>
        internal static string Prefab(ItemDrop.ItemData item)
        {
            if (item == null || !item.m_dropPrefab) return null;
            string name = item.m_dropPrefab.name;
            return name.EndsWith("(Clone)", System.StringComparison.Ordinal)
                ? name.Substring(0, name.Length - 7) : name;
        }

        private static void BindSigns(List<Chest> all, FullaRuleset rules, Vector3 origin)
        {
            foreach (var sign in Object.FindObjectsByType<Sign>(FindObjectsSortMode.None))
            {
                if (!sign || (sign.transform.position - origin).sqrMagnitude > 196f) continue;
                var view = sign.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) continue;
                // Text after the first '/' in this ZDO string is resolved; without a '/', the
                // sign's own text is used.
                string skinned = view.GetZDO().GetString("runestonesigns.skin.v1");
                int separator = skinned.IndexOf('/');
                string category = rules.Resolve(separator < 0 ? sign.GetText() : skinned.Substring(separator + 1));
                if (category == null) continue;
                Chest owner = null;
                float best = float.MaxValue;
                float runnerUp = float.MaxValue;
                foreach (var chest in all)
                {
                    if (!chest.HasBounds) continue;
                    var local = chest.Container.transform.InverseTransformPoint(sign.transform.position);
                    // Gap to the bounds plus 0.12 times distance to the centre, so among boxes the
                    // sign touches, the closer centre wins; scores 0.06 and 0.10 differ by 0.04,
                    // below Ambiguity, so that sign binds to neither.
                    float score = Mathf.Sqrt(chest.LocalBounds.SqrDistance(local))
                        + 0.12f * Vector3.Distance(local, chest.LocalBounds.center);
                    if (score < best) { runnerUp = best; best = score; owner = chest; }
                    else if (score < runnerUp) runnerUp = score;
                }
                if (owner == null || best > SignDistance || runnerUp - best < Ambiguity) continue;
                // A repeat of the same category changes nothing.
                if (owner.Category != null && owner.Category != category) owner.ConflictingSigns = true;
                else owner.Category = category;
            }
        }

        /// <summary>
        /// Null custom data counts as empty; equal counts plus every key of a found in b with an
        /// equal value means the same entries.
        /// </summary>
        internal static bool CanMerge(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            return a != null && b != null && System.StringComparer.Ordinal.Equals(Prefab(a), Prefab(b))
                && a.IsSameType(b) && a.m_quality == b.m_quality && a.m_variant == b.m_variant
                && a.m_worldLevel == b.m_worldLevel && a.m_durability == b.m_durability
                && a.m_cheated == b.m_cheated && a.m_crafterID == b.m_crafterID
                && System.StringComparer.Ordinal.Equals(a.m_crafterName, b.m_crafterName)
                && (a.m_customData?.Count ?? 0) == (b.m_customData?.Count ?? 0)
                && (a.m_customData == null || a.m_customData.All(pair =>
                    b.m_customData.TryGetValue(pair.Key, out string value) && System.StringComparer.Ordinal.Equals(pair.Value, value)));
        }

        /// <summary>
        /// Returns the drop in item.m_stack: 30 units against a stack of 40 with a max of 50 moves
        /// 10 there, then 20 go to the first empty slot, returning 30.
        /// </summary>
        private static int Move(Container ward, Inventory source, Container chest, ItemDrop.ItemData item, long actor)
        {
            if (!CanWrite(ward) || !CanAccess(chest, actor) || item.m_stack <= 0) return 0;
            var target = chest.GetInventory();
            if (target == source) return 0;
            int before = item.m_stack;
            foreach (var existing in target.GetAllItemsInGridOrder().ToArray())
            {
                if (item.m_stack <= 0) break;
                if (!CanMerge(item, existing)) continue;
                int amount = System.Math.Min(item.m_stack, existing.m_shared.m_maxStackSize - existing.m_stack);
                if (amount > 0)
                    target.MoveItemToThis(source, item, amount, existing.m_gridPos.x, existing.m_gridPos.y);
            }
            // Rows top to bottom, left to right; Max(1, ...) stops a zero max stack size from
            // asking for zero units.
            for (int y = 0; y < target.GetHeight() && item.m_stack > 0; y++)
                for (int x = 0; x < target.GetWidth() && item.m_stack > 0; x++)
                    if (target.GetItemAt(x, y) == null)
                        target.MoveItemToThis(source, item, System.Math.Min(item.m_stack,
                            System.Math.Max(1, item.m_shared.m_maxStackSize)), x, y);
            return before - item.m_stack;
        }

        [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
        private static class OnClose
        {
            /// <summary>
            /// Recorded before SetInUse runs: a close call on an open, locally owned ward. Sort
            /// only runs afterwards, because it refuses a ward that is still in use.
            /// </summary>
            private static void Prefix(Container __instance, bool __0, out bool __state)
            {
                __state = Plugin.Ready && __0 is false && FullaRegistration.IsWard(__instance)
                    && __instance.IsInUse() && __instance.IsOwner();
            }

            private static void Postfix(Container __instance, bool __state)
            {
                // Keeps a SetInUse reached during Sort from starting a nested sort.
                if (!__state || running) return;
                var player = Player.m_localPlayer;
                if (!player || player.IsDead() || player.IsTeleporting()
                    || FullaRegistration.DistanceToCoffer(__instance, player.GetEyePoint()) > 4.0f) return;
                try
                {
                    running = true;
                    var result = Sort(__instance, player);
                    if (result.Moved > 0 || result.Left > 0)
                        player.Message(MessageHud.MessageType.Center,
                            "Fulla sorted " + result.Moved + " item(s). " + result.Left + " stack(s) remain.");
                }
                catch (System.Exception exception)
                {
                    // Only the message is logged; finally clears running even after a failure.
                    Debug.LogWarning("[Cofferforge] Fulla sort interrupted: " + exception.Message);
                }
                finally { running = false; }
            }
        }
    }
}
