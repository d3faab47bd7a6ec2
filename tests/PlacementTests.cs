/*
 * Checks chest-on-chest building: a chest ghost snaps on top of and beside a placed chest, and
 * after unload no chest is left higher than 0.5.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PlacementTests
    {
        [Fact]
        public void ChestGhostSnapsOnTopAndBesideAndChestSupportsChest()
        {
            using Example.Program.Session session = Kit.Start(out _);
            foreach (string line in new[] { "give Hammer 1", "give Wood 30", "equip Hammer", "build piece_chest_wood", "place piece_chest_wood 0 0 3",
                         "look 0 0.75 3", "click left", "walk 3 0 3", "look 0.6 0.3 3", "click left", "equip Hammer" })
                session.Act(line);
            Vector3[] placed = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Select(c => c.transform.position).ToArray();
            // Aiming at height 0.75 on the first chest gives a top position at 0.8, and aiming
            // from x 3 at x 0.6 gives a side position at x 1.2.
            Assert.Contains(placed, p => Vector3.Distance(p, new Vector3(0f, 0.8f, 3f)) < 0.01f);
            Assert.Contains(placed, p => Vector3.Distance(p, new Vector3(1.2f, 0f, 3f)) < 0.01f);
            session.Act("unload");
            Assert.DoesNotContain(Object.FindObjectsByType<Container>(FindObjectsSortMode.None), c => c.transform.position.y > 0.5f);
        }
    }
}
