/*
 * Checks that smelter feeding respects chest locks, and that locking still works when the VPlus
 * layer is switched off. With VPlus on, the first test runs a two-player script in which a smelter
 * draws ore from nearby chests. The second test uses the --no-vplus flag.
 */
using Xunit;

namespace Tests
{
    public class VPlusTests
    {
        [Fact]
        public void SmelterFeedSkipsChestHardLockedByAnotherPlayer()
        {
            // Bob presses Shift+E twice on his chest at x=3, which the test relies on to leave it
            // hard-locked. Alice's chest at x=-3 stays unlocked, and the smelter has no links.
            string run = Kit.Run(@"join Bob
                as Bob
                give CopperOre 3
                place piece_chest_wood 3 0 2
                look 3 0.4 2
                press LeftShift+E
                press LeftShift+E
                open
                put CopperOre 3
                close
                as Alice
                give CopperOre 2
                place piece_chest_wood -3 0 2
                look -3 0.4 2
                open
                put CopperOre 2
                close
                place smelter 0 0 4
                wait 3
                look 0 1.4 3.1
                smelter
                look -3 0.4 2
                chest
                look 3 0.4 2
                chest");
            // The smelter's two ore can only have come from Alice's chest, which is now empty,
            // while Bob's keeps all three.
            Assert.Contains("Smelter: ore 2,", run);
            Assert.Contains("Chest: empty", run);
            Assert.Contains("Chest: CopperOre x3", run);
        }

        [Fact]
        public void WithoutValheimPlusLocksWorkAndRoutingIsOff()
        {
            using Example.Program.Session session = Kit.Start(out var output, "--no-vplus");
            // Without VPlus, routing reports itself unavailable but the lock layer still reports
            // itself compatible.
            Assert.False(Cofferforge.VPlusLocks.RoutingAvailable);
            Assert.True(Cofferforge.VPlusLocks.Compatible);
            foreach (string line in new[] { "place piece_chest_wood 0 0 3", "look 0 0.4 3", "press LeftShift+E", "press LeftAlt+K", "look 0 0.4 3" })
                session.Act(line);
            // After Shift+E, the chest shows a soft lock, and nothing mentions machine feed.
            Assert.Contains("Soft locked (manual access allowed)", output.ToString());
            Assert.DoesNotContain("Machine feed", output.ToString());
        }
    }
}
