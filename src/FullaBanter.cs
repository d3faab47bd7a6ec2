/*
 * Holds two helpers for the local player and the ward piece. FullaBanter, through Tick, watches
 * for the player coming within 3.5 m of a ward coffer. If that coffer is empty and not in use, and
 * the shared cooldown has passed, it may show one remark above it; a coffer counts as newly
 * approached only after the player has moved beyond 4.5 m. FullaPlacement stops a ward from being
 * placed within 12 m of another. A postfix on the ghost update marks the preview invalid, and a
 * transpiler on TryPlacePiece repeats the check right after the ghost refresh, so the commit is
 * refused too.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace Cofferforge
{
    internal static class FullaBanter
    {
        /// <summary>
        /// Enter and Leave form a hysteresis band so that standing near the edge does not
        /// retrigger. Cooldown is the number of seconds between remarks across all coffers.
        /// </summary>
        internal const float Enter = 3.5f, Leave = 4.5f, Cooldown = 45f;
        internal const double Chance = 0.8;
        /// <summary>
        /// Coffers already counted as approached. A coffer joins once it is within Enter, even if
        /// no remark follows, and leaves only when it is farther than Leave, inactive or destroyed.
        /// </summary>
        private static readonly HashSet<Container> near = new HashSet<Container>();
        private static System.Random random = new System.Random();
        private static Player priorPlayer;
        /// <summary>
        /// Both are in unscaled seconds. nextPoll limits scans to one every 0.25 s, and nextLine is
        /// the earliest time for the next remark.
        /// </summary>
        private static float nextPoll, nextLine;
        /// <summary>
        /// Index of the last remark shown, or -1 when none has been shown since the last reset;
        /// Pick uses it to avoid repeating a line.
        /// </summary>
        private static int lastLine = -1;
        private static ConfigEntry<bool> enabled;
        internal static readonly string[] Lines =
        {
            "I have finished sorting your nothing. It was already alphabetized.",
            "Behold, the mighty Viking returns from a raid with a compelling story and no loot.",
            "Yes, stare harder. That's how the other Vikings fill me.",
            "The chests are ready. I am ready. The only missing ingredient is whatever you came here to pretend you brought.",
            "I asked Odin for a worthy task. He sent me you. Classic Odin.",
            "I'd sort your excuses, but no chest is that big.",
            "Welcome back. Shall I put your contribution with the other imaginary things?",
            "An empty ward and a full tavern. At least the clan has priorities.",
            "I have a special chest for what you brought. It's called ‘nowhere.’",
            "Even a greydwarf manages to bring a rock.",
            "Do take your time. I've only been waiting since the last age.",
            "You built an entire warehouse to store the things you keep in your pockets. Inspired.",
            "If you're here to admire my work, you'll have to imagine it. Much like your contribution.",
            "Another inspection from management. How fortunate I had nothing to interrupt.",
            "I am Fulla, keeper of the goddess's treasures. Currently, the goddess is traveling light."
        };
        internal static void Configure(ConfigFile config) { enabled = config.Bind("Fulla Banter", "Enabled", true, "Show occasional local remarks above an empty Fulla when you approach."); }
        internal static void Reset() { near.Clear(); priorPlayer = null; nextPoll = 0f; nextLine = 0f; lastLine = -1; }
        /// <summary>
        /// Pushes the next remark to at least 6 s from now and never shortens a longer wait that is
        /// already pending.
        /// </summary>
        internal static void HoldForSortRemark() { nextLine = Mathf.Max(nextLine, Time.unscaledTime + 6f); }
        /// <summary>
        /// Requires all three flags, the time at or past the deadline, and a roll under Chance, so
        /// a chosen coffer speaks about 80% of the time.
        /// </summary>
        internal static bool CanSpeak(bool entered, bool idle, bool empty, float now, float next, double roll) { return entered & idle & empty && now >= next && roll < Chance; }
        /// <summary>
        /// Maps a sample drawn from one fewer than the line count onto every index except previous.
        /// With fifteen lines and previous 4, samples 0 to 3 stay as they are, 4 becomes 5 and 13
        /// becomes 14.
        /// </summary>
        internal static int Pick(int sample, int previous) { return previous < 0 || sample < previous ? sample : sample + 1; }
        /// <summary>
        /// Distance is measured from the player's eye to the coffer centre, not from the feet.
        /// </summary>
        private static bool CloseTo(Player player, Container c, float distance) { return FullaRegistration.DistanceToCoffer(c, player.GetEyePoint()) <= distance; }
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // When banter is disabled or no usable player or chat exists, state is cleared once;
            // priorPlayer is null afterwards, which stops repeated resets.
            if (enabled == null || !enabled.Value || !player || player.IsDead() || player.IsTeleporting() || !Chat.instance)
            { if (priorPlayer) Reset(); return; }
            // A different local player object starts with fresh state, so the approach memory does
            // not carry over.
            if (priorPlayer != player) { Reset(); priorPlayer = player; }
            float now = Time.unscaledTime;
            if (now < nextPoll) return;
            nextPoll = now + .25f;
            // Pruning happens before the scan so that a coffer the player walked away from can
            // trigger again on the next approach.
            near.RemoveWhere(c => !c || !c.gameObject.activeInHierarchy || !CloseTo(player, c, Leave));
            Container best = null; float bestDistance = Enter;
            Vector3 position = player.transform.position;
            foreach (WearNTear piece in WearNTear.GetAllInstances())
            {
                // A cheap prefilter keeps pieces within 6 m (36 squared) of the player's feet before
                // the eye-to-coffer check.
                if (!piece || !piece.gameObject.activeInHierarchy || (piece.transform.position - position).sqrMagnitude > 36f) continue;
                Container c = piece.GetComponent<Container>();
                if (!c || near.Contains(c) || !FullaRegistration.IsWard(c)) continue;
                float distance = FullaRegistration.DistanceToCoffer(c, player.GetEyePoint());
                if (distance > Enter) continue;
                // Every ward within Enter is marked, including busy or full ones and ones met
                // during the cooldown, so each approach gets at most one chance to speak.
                near.Add(c);
                // The nearest empty, unused coffer wins. Because the comparison allows equality, a
                // tie goes to the one found later in the scan.
                if (now >= nextLine && distance <= bestDistance && !c.IsInUse() && c.GetInventory() != null && c.GetInventory().GetAllItems().Count == 0) { best = c; bestDistance = distance; }
            }
            // If the roll fails, nextLine is unchanged, but the coffer is already in near. It
            // stays silent until the player goes beyond 4.5 m and comes back.
            if (!best || InventoryGui.IsVisible() || Menu.IsVisible() || !CanSpeak(true, true, true, now, nextLine, random.NextDouble())) return;
            // When a previous line exists, the draw has one fewer choice so that Pick can skip
            // that line.
            int line = Pick(random.Next(Lines.Length - (lastLine >= 0 ? 1 : 0)), lastLine);
            Chat.instance.SetNpcText(best.gameObject, new Vector3(0f, 2.22f, 0f), 6f, 6f, "Fulla", Lines[line], false);
            lastLine = line; nextLine = now + Cooldown;
        }
    }
    internal static class FullaPlacement
    {
        internal const float Range = 12f;
        internal const string TooClose = "Another Fulla's Ward is nearby. Build more than 12 m away.";
        /// <summary>
        /// Reflection accessors for the player's private placement ghost, its status field and the
        /// method that tints the ghost valid or invalid.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        private static readonly Action<Player, bool> MarkGhost = AccessTools.MethodDelegate<Action<Player, bool>>(AccessTools.Method(typeof(Player), "SetPlacementGhostValid"), null, true);
        internal static bool HasNearbyWard(Vector3 position)
        {
            // Placed wards are matched by their networked prefab hash rather than their object
            // name.
            int hash = FullaRegistration.Id.GetStableHashCode();
            foreach (WearNTear piece in WearNTear.GetAllInstances()) if (piece && piece.gameObject.activeInHierarchy && Inside(position, piece.transform.position))
                { ZNetView view = piece.GetComponent<ZNetView>(); if (view && view.IsValid() && view.GetZDO().GetPrefab() == hash) return true; }
            return false;
        }
        /// <summary>
        /// Compares squared distances against 144, so a ward exactly 12 m away still counts as too
        /// close.
        /// </summary>
        internal static bool Inside(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude <= Range * Range; }
        /// <summary>
        /// Matches the prefab itself or an instantiated copy with Unity's Clone suffix.
        /// </summary>
        private static bool IsFulla(GameObject piece) { return piece && (piece.name == FullaRegistration.Id || piece.name == FullaRegistration.Id + "(Clone)"); }
        internal static bool RejectPlacement(Player player, Piece piece)
        { // True only for the ordinary ghost result; never hides unrelated placement invalidity causes.
            if (!Plugin.Ready || !piece || !IsFulla(piece.gameObject) || Status.Invoke(player) != Player.PlacementStatus.Valid) return false;
            GameObject ghost = Ghost.Invoke(player);
            if (!ghost || !ghost.activeInHierarchy || !HasNearbyWard(ghost.transform.position)) return false;
            // Tints the ghost invalid and shows a centred message; the true result makes the
            // injected code return false from TryPlacePiece.
            MarkGhost.Invoke(player, false); player.Message(MessageHud.MessageType.Center, TooClose, 0, null, false); return true;
        }
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")] private static class Preview
        { static void Postfix(Player __instance, bool __0)
            { if (!Plugin.Ready || __0 || Status.Invoke(__instance) != Player.PlacementStatus.Valid) return;
              GameObject ghost = Ghost.Invoke(__instance);
              if (!IsFulla(ghost) || !ghost.activeInHierarchy || !HasNearbyWard(ghost.transform.position)) return;
              // Writes MoreSpace into the status field by reference, so the engine treats the spot
              // as blocked.
              Status.Invoke(__instance) = Player.PlacementStatus.MoreSpace; MarkGhost.Invoke(__instance, false);
            }
        }
        [HarmonyPatch(typeof(Player), "TryPlacePiece")] private static class Commit
        { // Re-check right after the engine's placement ghost refresh, before the piece is placed.
          static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator il)
            { var code = instructions.ToList(); MethodInfo refresh = AccessTools.Method(typeof(Player), "UpdatePlacementGhost");
              // Collects the instruction index of every call to UpdatePlacementGhost.
              int[] site = code.Select((i,n)=>new { i,n}).Where(x => x.i.Calls(refresh)).Select(x => x.n).ToArray();
              // Requires exactly one such call with an instruction after it; otherwise patching
              // fails loudly instead of injecting in the wrong place.
              if (site.Length != 1 || site[0] + 1 >= code.Count) throw new InvalidOperationException("Unexpected Valheim TryPlacePiece placement refresh");
              // The label goes on the instruction that followed the call. The insertion pushes
              // that instruction after the new code, so a false result falls through to the
              // original flow.
              var skip = il.DefineLabel(); code[site[0] + 1].labels.Add(skip);
              // Loads the player and the method's first argument and calls RejectPlacement; on
              // true it returns false from TryPlacePiece.
              code.InsertRange(site[0] + 1, new CodeInstruction[]{new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(FullaPlacement), nameof(RejectPlacement))), new CodeInstruction(OpCodes.Brfalse, skip), new CodeInstruction(OpCodes.Ldc_I4_0), new CodeInstruction(OpCodes.Ret)}); return code; }
        }
    }
}
