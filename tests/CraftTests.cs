/*
 * Checks crafting through scripted sessions and one direct call: a recipe is refused until the
 * pack meets its needs, the NoCraftCost global key lets it craft with nothing given, and
 * Recipe.GetAmount is asked directly with no ingredient item.
 */
using Xunit;

namespace Tests
{
    public class CraftTests
    {
        [Fact]
        public void OneIngredientRecipeNeedsItsFullRequirements()
        {
            // With Wood alone the craft is refused, so the pack still lists only Wood x1; after
            // Resin is given the craft succeeds, the Wood is gone and the Resin stays.
            string run = Kit.Run("give Wood 1\ncraft Torch\npack\ngive Resin 1\ncraft Torch\npack");
            Assert.Contains("Alice carries: Wood x1\n", run.Replace("\r", ""));
            Assert.Contains("[TopLeft] Crafted Torch x1", run);
            Assert.Contains("Alice carries: Resin x1, Torch x1", run);
        }

        [Fact]
        public void NoCraftCostKeyLetsOneIngredientRecipeCraftFree()
        {
            using Example.Program.Session session = Kit.Start(out var output);
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoCraftCost);
            session.Act("craft Torch");
            Assert.Contains("[TopLeft] Crafted Torch x1", output.ToString());
        }

        [Fact]
        public void GetAmountReadsMissingIngredientAsQualityOne()
        {
            using Example.Program.Session session = Kit.Start(out _);
            // The out item stays null and the amount comes back as 2.
            Assert.Equal(2, ObjectDB.instance.GetRecipe("Torch").GetAmount(1, out _, out ItemDrop.ItemData item, 2));
            Assert.Null(item);
        }
    }
}
