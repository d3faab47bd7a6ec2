/*
 * Checks loading and unloading the Cofferforge plug-in: a normal load logs, patches and adds snap
 * points to chests, unload undoes all of it, and a foreign transpiler on Recipe.GetAmount makes
 * the load refuse itself with none of its patches left.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadPatchesLogsAndUnloadRemovesSnapPoints()
        {
            using Example.Program.Session session = Kit.Start(out var output);
            Assert.True(Cofferforge.Plugin.Ready);
            Assert.Contains("Cofferforge 0.3.0: chest snap points and scoped chest support enabled.", output.ToString());
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Cofferforge.Plugin.Id));
            session.Act("place piece_chest_wood 0 0 3");
            GameObject chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single().gameObject;
            // A freshly placed chest carries eight child transforms whose names start with the
            // snap prefix.
            Assert.Equal(8, chest.GetComponentsInChildren<Transform>().Count(t => t.name.StartsWith(Cofferforge.ChestSnaps.Prefix)));
            session.Act("unload");
            Assert.False(Cofferforge.Plugin.Ready);
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Cofferforge.Plugin.Id));
            // Unload strips the snap transforms from a chest already in the scene, not only from
            // chests placed later.
            Assert.DoesNotContain(chest.GetComponentsInChildren<Transform>(), t => t.name.StartsWith(Cofferforge.ChestSnaps.Prefix));
        }

        // A second m_quality read in Recipe.GetAmount breaks the craft guard's contract.
        private static IEnumerable<CodeInstruction> AddQualityRead(IEnumerable<CodeInstruction> code)
            => new[] { new CodeInstruction(OpCodes.Ldnull), new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(ItemDrop.ItemData), "m_quality")), new CodeInstruction(OpCodes.Pop) }
                .Concat(code);

        [Fact]
        public void TranspilerMissRemovesEveryPatchAndLogsTheError()
        {
            Harmony other = new Harmony("tests.contract");
            // The foreign patch goes in before the session starts, so the plug-in finds GetAmount
            // already altered when it loads.
            other.Patch(AccessTools.Method(typeof(Recipe), nameof(Recipe.GetAmount)), transpiler: new HarmonyMethod(typeof(LoadTests), nameof(AddQualityRead)));
            try
            {
                using Example.Program.Session session = Kit.Start(out var output);
                Assert.False(Cofferforge.Plugin.Ready);
                Assert.Contains("Cofferforge disabled: native patch contract did not match.", output.ToString());
                Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Cofferforge.Plugin.Id));
            }
            finally
            {
                // Removing the foreign patch in finally keeps it from breaking the plug-in's load
                // in later tests.
                other.UnpatchSelf();
            }
        }
    }
}
