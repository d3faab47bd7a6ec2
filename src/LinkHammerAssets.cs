using HarmonyLib;
using UnityEngine;

namespace Cofferforge;

/// <summary>
/// The link hammer: a tool item cloned from the game's hammer, without its build pieces, added to
/// the object database with a recipe whenever the database wakes or is copied.
/// </summary>
internal static class LinkHammerAssets
{
    internal const string Id = "Cofferforge_LinkHammer";
    private static GameObject prefab;
    private static Recipe recipe;

    internal static bool Held(Player player)
    {
        ItemDrop.ItemData item = player ? player.GetRightItem() : null;
        return item != null && item.m_dropPrefab && item.m_dropPrefab.name == Id;
    }

    private static void Register(ObjectDB db)
    {
        GameObject hammer = db.GetItemPrefab("Hammer");
        if (!Plugin.Ready || !hammer || db.GetItemPrefab(Id)) return;
        if (!prefab)
        {
            // The inactive holder keeps the clone from starting, as FullaRegistration's does.
            GameObject holder = new GameObject("Link Hammer Prefab Storage");
            holder.SetActive(false);
            prefab = Object.Instantiate(hammer, holder.transform, false);
            prefab.name = Id;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            // The clone shares the hammer's item data, so it gets copies it may change.
            drop.m_itemData = drop.m_itemData.Clone();
            drop.m_itemData.m_shared = (ItemDrop.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(drop.m_itemData.m_shared, null);
            drop.m_itemData.m_shared.m_name = "Link hammer";
            drop.m_itemData.m_shared.m_buildPieces = null;
            drop.m_itemData.m_dropPrefab = prefab;
            recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + Id;
            recipe.m_item = drop;
            recipe.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = db.GetItemPrefab("FineWood")?.GetComponent<ItemDrop>(), m_amount = 2 },
                new Piece.Requirement { m_resItem = db.GetItemPrefab("Iron")?.GetComponent<ItemDrop>(), m_amount = 1 }
            };
        }
        db.m_items.Add(prefab);
        db.m_recipes.Add(recipe);
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class Database
    {
        private static void Postfix(ObjectDB __instance) => Register(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    private static class DatabaseCopy
    {
        private static void Postfix(ObjectDB __instance) => Register(__instance);
    }
}
