/*
 * Holds two Harmony patches on crafting. CraftLockGuard runs first among DoCrafting prefixes: for
 * one-ingredient recipes it returns HaveRequirements' answer, and false skips the craft. The
 * transpiler on Recipe.GetAmount replaces the single read of m_quality with a call to
 * QualityOrDefault, so a null item counts as quality 1.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace Cofferforge;

// One-ingredient recipes are checked against their full requirements in a prefix, keeping the
// no-cost cheat and the world's no-craft-cost exemption.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
internal static class CraftLockGuard
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Player __0, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem, bool ___m_multiCrafting, int ___m_multiCraftAmount)
    {
        if (!___m_craftRecipe || !___m_craftRecipe.m_requireOnlyOneIngredient || __0.NoCostCheat() ||
            ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
        {
            return true;
        }
        // A new craft uses level 1, while upgrading a quality-2 item checks level 3.
        var qualityLevel = ___m_craftUpgradeItem == null ? 1 : ___m_craftUpgradeItem.m_quality + 1;
        // A multi-craft is checked for its whole count; otherwise for one item.
        return __0.HaveRequirements(___m_craftRecipe, false, qualityLevel, ___m_multiCrafting ? ___m_multiCraftAmount : 1);
    }
}

[HarmonyPatch(typeof(Recipe), nameof(Recipe.GetAmount))]
internal static class LockedIngredientAmountGuard
{
    [HarmonyPriority(Priority.Last)]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        var field = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_quality));
        var matches = 0;
        foreach (var instruction in code)
        {
            if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, field))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(LockedIngredientAmountGuard), nameof(QualityOrDefault));
                matches++;
            }
        }
        // Exactly one rewritten read is accepted; zero or several throws, so the patch fails
        // instead of applying.
        if (matches != 1)
        {
            throw new InvalidOperationException("Recipe.GetAmount quality contract changed");
        }
        return code;
    }

    private static int QualityOrDefault(ItemDrop.ItemData item) => item == null ? 1 : item.m_quality;
}
