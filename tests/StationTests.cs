/*
 * Tests how stations are described for routing and how players link them to chests. The first test
 * starts a session and queries StationCatalog directly on prefab components. The second runs a
 * whole scripted scene through Kit.Run and checks only the text that scene prints.
 */
using Cofferforge;
using Xunit;

namespace Tests
{
    public class StationTests
    {
        [Fact]
        public void CatalogSupportsSmelterBothWaysShieldFeedOnlyAndNoChest()
        {
            using Example.Program.Session session = Kit.Start(out _);
            // A smelter is expected to support both Feed and Output, while a shield generator
            // supports Feed only.
            RouteSpec smelter = StationCatalog.Find(ZNetScene.instance.GetPrefab("smelter").GetComponent<Smelter>());
            RouteSpec shield = StationCatalog.Find(ZNetScene.instance.GetPrefab("piece_shieldgenerator").GetComponent<ShieldGenerator>());
            Assert.True(smelter.Supports(StationDirection.Feed) && smelter.Supports(StationDirection.Output));
            Assert.True(shield.Supports(StationDirection.Feed));
            Assert.False(shield.Supports(StationDirection.Output));
            // A plain wooden chest has no route spec, so Find returns null for it.
            Assert.Null(StationCatalog.Find(ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Container>()));
            // Target must map the smelter's add-ore switch object back to that very Smelter
            // instance, not to a copy.
            Assert.Same(ZNetScene.instance.GetPrefab("smelter").GetComponent<Smelter>(), StationCatalog.Target(ZNetScene.instance.GetPrefab("smelter").GetComponent<Smelter>().m_addOreSwitch.gameObject));
        }

        [Fact]
        public void ShortcutsLinkOwnSmelterAndFeedTakesOnlyFromLinkedChest()
        {
            // Ctrl+F7 on the smelter and then on the chest at x=3 links Feed, and Ctrl+F8 links
            // Output to the chest at x=-3. Two ore then go into the output chest and one into the
            // feed chest.
            string run = Kit.Run(@"give CopperOre 3
                place piece_chest_wood 3 0 2
                place piece_chest_wood -3 0 2
                place smelter 0 0 4
                look 0 1.4 3.1
                press LeftControl+F7
                look 3 0.4 2
                press LeftControl+F7
                look 0 1.4 3.1
                press LeftControl+F8
                look -3 0.4 2
                press LeftControl+F8
                look 0 1.4 3.1
                look -3 0.4 2
                open
                put CopperOre 2
                close
                look 3 0.4 2
                open
                put CopperOre 1
                close
                wait 3
                look 0 1.4 3.1
                smelter
                look -3 0.4 2
                chest
                join Bob
                as Bob
                place smelter 0 0 -4
                as Alice
                look 0 1.4 -3.1
                press LeftControl+F7");
            Assert.Contains("[Center] Feed: link requested. Check the station to confirm.", run);
            Assert.Contains("Feed: Linked: Chest | [<color=yellow>Ctrl + F8</color>] Output: Linked: Chest", run);
            Assert.Contains("Smelter: ore 1,", run);
            Assert.Contains("Chest: CopperOre x2", run);
            // Bob built the smelter at z=-4, so Alice's Ctrl+F7 on it is refused.
            Assert.Contains("[Center] Only the station's builder can change its routes.", run);
        }
    }
}
