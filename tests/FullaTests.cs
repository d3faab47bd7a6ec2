/*
 * Drives the Fulla ward through scripted sessions and reflection: it joins the hammer's build
 * table, refuses a second ward nearby, sorts what is put into it toward chests, keeps its last
 * good rules when a rules file is bad, sorts on a client, and speaks banter. The sorting tests
 * share one script whose sign text varies.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Cofferforge;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class FullaTests
    {
        /// <summary>
        /// The {0} slot becomes the left chest's sign text. Stone already sits in the right chest,
        /// so that chest is its same-item target, while CopperOre can reach the left chest only
        /// through its sign's category; the final line prints what the left chest holds.
        /// </summary>
        private const string Sorting = @"place Cofferforge_FullaWard 0 0 3
            place piece_chest_wood 3 0 2
            place piece_chest_wood -3 0 2
            place sign -3 0 1.55
            look -3 0.25 1.55
            sign {0}
            give Stone 3
            give CopperOre 2
            look 3 0.4 2
            open
            put Stone 1
            close
            look 0 0.4 3
            open
            put Stone 2
            put CopperOre 2
            close
            look -3 0.4 2
            chest";

        /// <summary>A roll that always wins the banter chance; set on the plug-in by the test alone.</summary>
        private sealed class LowRoll : System.Random
        {
            public override double NextDouble() => 0d;
        }

        [Fact]
        public void WardJoinsTheHammerAndLeavesWithTheScene()
        {
            using Example.Program.Session session = Kit.Start(out _);
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            GameObject ward = ZNetScene.instance.GetPrefab(FullaRegistration.Id);
            Assert.Contains(ward, hammer.m_pieces);
            Assert.NotEmpty(ward.GetComponentsInChildren<MeshFilter>(true));
            Object.Destroy(ZNetScene.instance.gameObject);
            // One session step after destroying the scene object gives the ward's removal a chance
            // to run before the check.
            session.Act("wait 1");
            Assert.DoesNotContain(ward, hammer.m_pieces);
        }

        [Fact]
        public void SecondWardWithin12MetresIsRefused()
        {
            // Wards are tried at x 0, 5 and 14: the one 5 m from the first is refused and the one
            // 14 m away is built. Of 30 Iron and 3 AncientSeed, 10 and 1 remain, so each of the
            // two built wards took 10 Iron and 1 seed.
            string run = Kit.Run("give Hammer 1\ngive FineWood 50\ngive FineWood 10\ngive Iron 30\ngive AncientSeed 3\nequip Hammer\nbuild Cofferforge_FullaWard\nlook 0 0 3\nclick left\nlook 5 0 3\nclick left\nlook 14 0 3\nclick left\npack");
            // Splitting on the message gives two parts only when it occurs exactly once.
            Assert.Equal(2, run.Split(FullaPlacement.TooClose).Length);
            Assert.Contains("[Center] " + FullaPlacement.TooClose, run);
            Assert.Contains("Iron x10, AncientSeed x1", run);
        }

        [Fact]
        public void ClosingWardSortsIntoSameItemChestThenSignCategory()
        {
            string run = Kit.Run(string.Format(Sorting, "Ores"));
            Assert.Contains("[Center] Fulla sorted 4 item(s). 0 stack(s) remain.", run);
            Assert.Contains("Chest: CopperOre x2", run);
        }

        [Fact]
        public void BadRulesFileIsRefusedWholeAndLastRulesStay()
        {
            using Example.Program.Session session = Kit.Start(out var output);
            string file = Path.Combine(Paths.ConfigPath, "Cofferforge.FullaCategories.txt");
            File.WriteAllText(file, "Bins = CopperOre\nthis line has no equals sign\n");
            // The write time is set a minute ahead, so the file's timestamp is newer than anything
            // the session read at start.
            File.SetLastWriteTimeUtc(file, System.DateTime.UtcNow.AddMinutes(1));
            foreach (string line in string.Format(Sorting, "Bins").Split('\n')) session.Act(line.Trim());
            Assert.Contains("Keeping last valid Fulla categories", output.ToString());
            // The whole file is refused, so Bins names no category: the 2 Stone still go to their
            // same-item chest while the CopperOre stack stays in the ward.
            Assert.Contains("[Center] Fulla sorted 2 item(s). 1 stack(s) remain.", output.ToString());
        }

        [Fact]
        public void ClientSortsWithTheServersRules()
        {
            using Example.Program.Session session = Kit.Start(out var output, "--client");
            Assert.False(ZNet.instance.IsServer());
            foreach (string line in ("wait 5\n" + string.Format(Sorting, "Ores")).Split('\n')) session.Act(line.Trim());
            Assert.True(FullaRules.TryGet(out _));
            Assert.Contains("Chest: CopperOre x2", output.ToString());
        }

        [Fact]
        public void BanterSpeaksNearAnEmptyWardUnlessDisabled()
        {
            FieldInfo random = typeof(FullaBanter).GetField("random", BindingFlags.NonPublic | BindingFlags.Static);
            object before = random.GetValue(null);
            // Test parallelisation is turned off for the assembly, so swapping this shared static
            // cannot reach a test running alongside; the finally block puts the old value back.
            random.SetValue(null, new LowRoll());
            try
            {
                // The player starts 13 m from where the ward goes and then walks to 2 m from it,
                // with a wait on each side.
                const string approach = "walk 0 0 -10\nplace Cofferforge_FullaWard 0 0 3\nwait 20\nwalk 0 0 1\nwait 20";
                Assert.Contains("[Chat] Fulla: ", Kit.Run(approach));
                using Example.Program.Session session = Kit.Start(out var output);
                ((ConfigEntry<bool>)typeof(FullaBanter).GetField("enabled", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Value = false;
                foreach (string line in approach.Split('\n')) session.Act(line);
                Assert.DoesNotContain("[Chat]", output.ToString());
            }
            finally
            {
                random.SetValue(null, before);
            }
        }
    }
}
