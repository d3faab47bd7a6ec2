/*
 * Lets a chest count as support for another chest, both when the placement ghost is checked and
 * when structural support is recomputed. It does this by replacing each read of WearNTear's
 * m_supports flag with a helper call. The helper keeps the flag's own value and adds the
 * chest-on-chest case.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace Cofferforge
{
    internal static class SupportPatches
    {
        static readonly FieldInfo Supports = AccessTools.Field(typeof(WearNTear), "m_supports");

        static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        /// <summary>
        /// The support argument is the piece under the ghost, and player is the one placing it. A
        /// piece that does not normally support still does so when both it and the ghost are
        /// chests.
        /// </summary>
        internal static bool ForPlacement(WearNTear support, Player player)
        {
            if (support.m_supports) return true;
            GameObject tool = Ghost(player);
            return Plugin.Ready && tool && ChestSnaps.IsChest(support.gameObject) &&
                   ChestSnaps.IsChest(tool);
        }

        internal static bool ForStructure(WearNTear support, WearNTear receiver)
        {
            return support.m_supports || Plugin.Ready &&
                   ChestSnaps.IsChest(support.gameObject) &&
                   ChestSnaps.IsChest(receiver.gameObject);
        }

        /// <summary>
        /// Each ldfld of m_supports has the support piece on the stack, so it is replaced by
        /// ldarg.0 plus a static call taking (piece, this) and returning a bool. Copying the
        /// original instruction keeps its labels and blocks, so jumps that targeted the read land
        /// on the new load. A read count other than expected throws, so the patch fails instead of
        /// rewriting unexpected code.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Replace(
            IEnumerable<CodeInstruction> instructions, MethodInfo helper, int expectedReads)
        {
            List<CodeInstruction> code = instructions.ToList();
            int actual = code.Count(i => i.opcode == OpCodes.Ldfld &&
                                         Equals(i.operand, Supports));
            if (actual != expectedReads)
                throw new InvalidOperationException(
                    "Expected " + expectedReads + " support reads, found " + actual);
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, Supports))
                {
                    yield return new CodeInstruction(instruction)
                    { opcode = OpCodes.Ldarg_0, operand = null };
                    yield return new CodeInstruction(OpCodes.Call, helper);
                }
                else yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class PlacementSupportPatch
    {
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => PreviewPlacement.ReplaceFinder(SupportPatches.Replace(instructions,
                AccessTools.Method(typeof(SupportPatches), "ForPlacement"), 1));
    }

    [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
    internal static class StructuralSupportPatch
    {
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => ChestContact.ReplaceQuery(SupportPatches.Replace(instructions,
                AccessTools.Method(typeof(SupportPatches), "ForStructure"), 2));
    }
}
