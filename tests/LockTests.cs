/*
 * Checks chest locks and machine-feed modes in two ways: scripted sessions that read hover text
 * and center messages, and direct calls to LockPolicy and MachineFeedPolicy with chosen ids and
 * values.
 */
using Cofferforge;
using Xunit;

namespace Tests
{
    public class LockTests
    {
        [Fact]
        public void ShiftECyclesOwnChestAndHardLockRefusesAnotherPlayer()
        {
            // The placer presses Shift+E three times in all, so the lock runs Unlocked, Soft, Hard
            // and back to Unlocked; between the second and third press a second player is refused
            // both opening the hard-locked chest and changing its lock.
            string run = Kit.Run(@"place piece_chest_wood 0 0 3
                look 0 0.4 3
                press LeftShift+E
                look 0 0.4 3
                press LeftShift+E
                look 0 0.4 3
                join Bob
                as Bob
                look 0 0.4 3
                open
                press LeftShift+E
                as Alice
                look 0 0.4 3
                press LeftShift+E
                look 0 0.4 3");
            Assert.Contains("Soft locked (manual access allowed)</color> | [<color=yellow>Shift + E</color>] Set hard lock", run);
            Assert.Contains("Hard locked (owner only)</color> | [<color=yellow>Shift + E</color>] Unlock", run);
            Assert.Contains("[Center] You can't open this", run);
            Assert.Contains("[Center] Only the chest's placer can change its lock.", run);
            // Takes the text after the last Hover: and before | Machine, which is the lock part of
            // the final hover.
            Assert.EndsWith("Unlocked</color> | [<color=yellow>Shift + E</color>] Set soft lock", run.Split("Hover: ")[^1].Split(" | Machine")[0]);
        }

        [Fact]
        public void AltKCyclesMachineFeedShownInHoverText()
        {
            // Three Alt+K presses run Auto, Linked only, Off and back to Auto, each hover naming
            // the mode the next press selects.
            string run = Kit.Run("place piece_chest_wood 0 0 3\nlook 0 0.4 3\npress LeftAlt+K\nlook 0 0.4 3\npress LeftAlt+K\nlook 0 0.4 3\npress LeftAlt+K\nlook 0 0.4 3");
            Assert.Contains("Machine feed: Linked only [<color=yellow>Alt + K</color>] Off", run);
            Assert.Contains("Machine feed: Off [<color=yellow>Alt + K</color>] Auto", run);
            Assert.EndsWith("Machine feed: Auto [<color=yellow>Alt + K</color>] Linked only", run.Split("Hover: ")[^1].Split('\n')[0].TrimEnd());
        }

        [Fact]
        public void LockResolveFallsBackToHardOnBadOrDisagreeingValues()
        {
            // Only -1 with false and 1 with true give the lighter modes; a mismatched pair or the
            // value 7 gives Hard.
            Assert.Equal(LockMode.Unlocked, LockPolicy.Resolve(-1, false));
            Assert.Equal(LockMode.Hard, LockPolicy.Resolve(-1, true));
            Assert.Equal(LockMode.Soft, LockPolicy.Resolve(1, true));
            Assert.Equal(LockMode.Hard, LockPolicy.Resolve(1, false));
            Assert.Equal(LockMode.Hard, LockPolicy.Resolve(7, true));
        }

        [Fact]
        public void LockAccessNeedsMatchingCreatorOwnerAndActor()
        {
            // Soft allows manual use with a differing third id but refuses automatic use; Hard
            // with three equal ids allows automatic use, yet a differing second id, or all three
            // ids being 0, refuses manual use.
            Assert.True(LockPolicy.AllowsManual(LockMode.Soft, 5, 5, 9));
            Assert.False(LockPolicy.AllowsAutomatic(LockMode.Soft, 5, 5, 9));
            Assert.True(LockPolicy.AllowsAutomatic(LockMode.Hard, 5, 5, 5));
            Assert.False(LockPolicy.AllowsManual(LockMode.Hard, 5, 6, 5));
            Assert.False(LockPolicy.AllowsManual(LockMode.Hard, 0, 0, 0));
        }

        [Fact]
        public void LockCycleOrderAndDisabledNewLocks()
        {
            // Hard-first runs Unlocked, Hard, Soft, Unlocked; with the last argument false, Next
            // keeps an unlocked chest unlocked.
            Assert.Equal(LockMode.Hard, LockPolicy.Next(LockMode.Unlocked, LockCycle.HardFirst, true));
            Assert.Equal(LockMode.Soft, LockPolicy.Next(LockMode.Hard, LockCycle.HardFirst, true));
            Assert.Equal(LockMode.Unlocked, LockPolicy.Next(LockMode.Soft, LockCycle.HardFirst, true));
            Assert.Equal(LockMode.Unlocked, LockPolicy.Next(LockMode.Unlocked, LockCycle.SoftFirst, false));
        }

        [Fact]
        public void LockChangeIsCompareAndSetByTheCreator()
        {
            // From this accepted call, each refused case alters one argument: the second id to 6,
            // the first flag to true, the 1 to 0, or the 2 to 3.
            Assert.True(LockPolicy.CanChange(5, 5, false, true, LockMode.Soft, 1, 2, true));
            Assert.False(LockPolicy.CanChange(5, 5, false, true, LockMode.Soft, 0, 2, true));
            Assert.False(LockPolicy.CanChange(5, 6, false, true, LockMode.Soft, 1, 2, true));
            Assert.False(LockPolicy.CanChange(5, 5, true, true, LockMode.Soft, 1, 2, true));
            Assert.False(LockPolicy.CanChange(5, 5, false, true, LockMode.Soft, 1, 3, true));
            Assert.True(LockPolicy.CanChange(5, 5, false, true, LockMode.Soft, 1, 0, false));
            Assert.False(LockPolicy.CanChange(5, 5, false, true, LockMode.Unlocked, 0, 1, false));
        }

        [Fact]
        public void MachineFeedRules()
        {
            // 3 decodes to Off and 0 to Auto; Auto allows feeding without a link, Linked only
            // needs one, and Off refuses even when linked.
            Assert.Equal(MachineFeedMode.Off, MachineFeedPolicy.Decode(3));
            Assert.Equal(MachineFeedMode.Auto, MachineFeedPolicy.Decode(0));
            Assert.True(MachineFeedPolicy.Allows(MachineFeedMode.Auto, false));
            Assert.False(MachineFeedPolicy.Allows(MachineFeedMode.LinkedOnly, false));
            Assert.True(MachineFeedPolicy.Allows(MachineFeedMode.LinkedOnly, true));
            Assert.False(MachineFeedPolicy.Allows(MachineFeedMode.Off, true));
            // Of the value pairs tried, only 0 followed by 1 is accepted; 1 then 2, equal values
            // and -1 are refused.
            Assert.True(MachineFeedPolicy.CanChange(MachineFeedMode.Auto, 0, 1));
            Assert.False(MachineFeedPolicy.CanChange(MachineFeedMode.Auto, 1, 2));
            Assert.False(MachineFeedPolicy.CanChange(MachineFeedMode.Auto, 0, 0));
            Assert.False(MachineFeedPolicy.CanChange(MachineFeedMode.Auto, 0, -1));
        }
    }
}
