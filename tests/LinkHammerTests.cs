/*
 * Checks the link hammer: it counts as held only while it is the equipped tool, and with it a
 * station and a chest are linked for input by left clicks and for output by right clicks, with
 * hover hints and drawn lines.
 */
using Cofferforge;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LinkHammerTests
    {
        [Fact]
        public void HeldOnlyWhileTheToolIsEquipped()
        {
            using Example.Program.Session session = Kit.Start(out _);
            foreach (string line in new[] { "give FineWood 2", "give Iron 1", "give Hammer 1", "craft Cofferforge_LinkHammer" }) session.Act(line);
            Assert.False(LinkHammerAssets.Held(Player.m_localPlayer));
            session.Act("equip Cofferforge_LinkHammer");
            Assert.True(LinkHammerAssets.Held(Player.m_localPlayer));
            session.Act("equip Hammer");
            Assert.False(LinkHammerAssets.Held(Player.m_localPlayer));
        }

        [Fact]
        public void ClicksLinkStationToChestWithHintAndLines()
        {
            using Example.Program.Session session = Kit.Start(out var output);
            // For each link the smelter is clicked first and the chest second; the last look back
            // at the smelter is what shows both links in its hover text.
            foreach (string line in new[] { "give FineWood 2", "give Iron 1", "craft Cofferforge_LinkHammer", "equip Cofferforge_LinkHammer",
                         "place piece_chest_wood 3 0 2", "place smelter 0 0 4", "look 0 1.4 3.1", "click left", "look 3 0.4 2", "click left",
                         "look 0 1.4 3.1", "click right", "look 3 0.4 2", "click right", "look 0 1.4 3.1" })
                session.Act(line);
            string run = output.ToString();
            Assert.Contains("<color=#70E4DD>LMB: Input</color>   <color=#FF5258>RMB: Output</color>", run);
            Assert.Contains("[Center] Input link requested: Chest", run);
            Assert.Contains("RMB: Link output", run);
            Assert.Contains("Feed: Linked: Chest | Output: Linked: Chest", run);
            // At least one LineRenderer must be enabled once the links exist.
            Assert.Contains(Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None), l => l.enabled);
        }
    }
}
