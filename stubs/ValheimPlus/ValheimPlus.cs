// Stand-in for the ValheimPlus mod's chest automation: it gathers the loaded chests near a
// crafting player or a machine, crafts from them, feeds smelters and shield generators from them
// and puts smelter output into them. Loaded as a BepInEx plug-in like the mod itself.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimPlus
{
    [BepInPlugin("org.bepinex.plugins.valheim_plus", "Valheim Plus", "0.9.9")]
    public class ValheimPlusPlugin : BaseUnityPlugin
    {
        /// <summary>How far crafting and machines reach for chests.</summary>
        public static float CraftingRange = 20f, MachineRange = 10f;
        private Harmony harmony;

        private void Awake()
        {
            harmony = new Harmony("org.bepinex.plugins.valheim_plus");
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.DoCrafting)),
                prefix: new HarmonyMethod(typeof(ValheimPlusPlugin), nameof(CraftFromChests)));
        }

        private void OnDestroy() => harmony.UnpatchSelf();

        /// <summary>Before a craft, brings the recipe's missing ingredients from nearby chests into the player's pack.</summary>
        private static void CraftFromChests(Player __0, Recipe ___m_craftRecipe, bool ___m_multiCrafting, int ___m_multiCraftAmount)
        {
            if (!___m_craftRecipe) return;
            List<Container> chests = InventoryAssistant.GetNearbyChests(__0.gameObject, CraftingRange);
            foreach (Piece.Requirement r in ___m_craftRecipe.m_resources)
            {
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                int missing = r.m_amount * (___m_multiCrafting ? ___m_multiCraftAmount : 1) - __0.GetInventory().CountItems(name);
                if (missing > 0) __0.GetInventory().AddItem(r.m_resItem.gameObject, InventoryAssistant.RemoveItemFromChests(chests, name, missing));
            }
        }

        private void Update()
        {
            foreach (Smelter smelter in FindObjectsByType<Smelter>(FindObjectsSortMode.None))
            {
                if (!smelter.GetComponent<ZNetView>().IsOwner()) continue;
                List<Container> feed = MachineChests.Feed(smelter);
                foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                    if (smelter.GetQueueSize() < smelter.m_maxOre && InventoryAssistant.RemoveItemFromChests(feed, conversion.m_from.m_itemData.m_shared.m_name, 1) == 1)
                        smelter.AddOre(conversion.m_from.name);
                if (smelter.GetFuel() < smelter.m_maxFuel && InventoryAssistant.RemoveItemFromChests(feed, smelter.m_fuelItem.m_itemData.m_shared.m_name, 1) == 1)
                    smelter.AddFuel();
                if (smelter.m_output.Count == 0) continue;
                List<Container> output = MachineChests.Output(smelter);
                foreach (ItemDrop.ItemData item in smelter.m_output.ToList())
                {
                    Container chest = output.FirstOrDefault(c => c.GetInventory().AddItem(item.Clone()));
                    if (chest) smelter.m_output.Remove(item);
                }
            }
            foreach (ShieldGenerator shield in FindObjectsByType<ShieldGenerator>(FindObjectsSortMode.None))
            {
                List<Container> feed = MachineChests.Feed(shield);
                foreach (ItemDrop fuel in shield.m_fuelItems)
                    if (shield.GetFuel() < shield.m_maxFuel && InventoryAssistant.RemoveItemFromChests(feed, fuel.m_itemData.m_shared.m_name, 1) == 1)
                        shield.AddFuel(fuel.name);
            }
        }
    }

    public static class InventoryAssistant
    {
        /// <summary>Loaded chests within range of the target, nearest first, that are not in use and that a ward lets the local player use.</summary>
        public static List<Container> GetNearbyChests(GameObject target, float range, bool checkWard = true)
        {
            Vector3 at = target.transform.position;
            return Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => c.GetComponent<ZNetView>() && c.GetComponent<ZNetView>().IsValid() && c.GetComponent<Piece>() &&
                            !c.IsInUse() && Vector3.Distance(at, c.transform.position) <= range &&
                            (!checkWard || PrivateArea.CheckAccess(c.transform.position, 0f, false)))
                .OrderBy(c => Vector3.Distance(at, c.transform.position)).ToList();
        }

        /// <summary>Takes up to amount of an item out of the chests in order; returns how many it took.</summary>
        public static int RemoveItemFromChests(List<Container> chests, string itemName, int amount)
        {
            int taken = 0;
            foreach (Container chest in chests)
            {
                int take = System.Math.Min(amount - taken, chest.GetInventory().CountItems(itemName));
                if (take <= 0) continue;
                chest.GetInventory().RemoveItem(itemName, take);
                taken += take;
            }
            return taken;
        }
    }

    /// <summary>The chests a machine pulls from and pushes to.</summary>
    public static class MachineChests
    {
        public static List<Container> Feed(Component station) => InventoryAssistant.GetNearbyChests(station.gameObject, ValheimPlusPlugin.MachineRange);
        public static List<Container> Output(Component station) => InventoryAssistant.GetNearbyChests(station.gameObject, ValheimPlusPlugin.MachineRange);
    }
}
