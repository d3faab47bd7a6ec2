/*
 * Lets chests hold each other up while building. The transpilers swap each read of
 * WearNTear.m_supports in Player.UpdatePlacementGhost and WearNTear.UpdateSupport for ForPlacement
 * or ForStructure. Both helpers keep the field's value but also return true when the plugin is
 * ready and both pieces are chests. The placement result then goes through
 * PreviewPlacement.ReplaceFinder and the structural one through ChestContact.ReplaceQuery.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Cofferforge.V0_2_2
{
    internal static class SupportPatches
    {
        private static readonly FieldInfo Supports = AccessTools.Field(typeof(WearNTear), nameof(WearNTear.m_supports));
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        /// <summary>
        /// The other chest is the player's current ghost; with no ghost only the field counts.
        /// </summary>
        internal static bool ForPlacement(WearNTear support, Player player)
        {
            if (support.m_supports) return true;
            var ghost = Ghost(player);
            return Plugin.Ready && ghost && ChestSnaps.IsChest(support.gameObject) && ChestSnaps.IsChest(ghost);
        }

        /// <summary>
        /// receiver is the piece running UpdateSupport.
        /// </summary>
        internal static bool ForStructure(WearNTear support, WearNTear receiver)
        {
            return support.m_supports || Plugin.Ready && ChestSnaps.IsChest(support.gameObject) && ChestSnaps.IsChest(receiver.gameObject);
        }

        /// <summary>
        /// Throws unless the field read occurs exactly expectedReads times. The WearNTear is
        /// already on the stack, and argument 0 adds the player or receiving piece as the helper's
        /// second parameter.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> instructions,
            MethodInfo helper, int expectedReads)
        {
            var list = instructions.ToList();
            var count = list.Count(i => i.opcode == OpCodes.Ldfld && object.Equals(i.operand, Supports));
            if (count != expectedReads)
                throw new System.InvalidOperationException("Expected " + expectedReads + " support reads, found " + count);
            foreach (var instruction in list)
                if (instruction.opcode == OpCodes.Ldfld && object.Equals(instruction.operand, Supports))
                {
                    var self = new CodeInstruction(instruction) { opcode = OpCodes.Ldarg_0, operand = null };
                    yield return self;
                    yield return new CodeInstruction(OpCodes.Call, helper);
                }
                else
                    yield return instruction;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class PlacementSupportPatch
    {
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return PreviewPlacement.ReplaceFinder(SupportPatches.Replace(instructions,
                AccessTools.Method(typeof(SupportPatches), nameof(SupportPatches.ForPlacement)), 1));
        }
    }

    [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
    internal static class StructuralSupportPatch
    {
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return ChestContact.ReplaceQuery(SupportPatches.Replace(instructions,
                AccessTools.Method(typeof(SupportPatches), nameof(SupportPatches.ForStructure)), 2));
        }
    }
}
