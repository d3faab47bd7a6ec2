// The example's stand-in world: the game's prefabs the plug-in needs (chests, a smelter, a shield
// generator, a sign, the hammer and a few items with recipes), built inactive like a scene's assets.
using System.Collections.Generic;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Build fills Items, Pieces and Recipes, and Start then copies them into ZNetScene and
    /// ObjectDB, so Build must run first. Program's give, put and take verbs look items up in
    /// Items.
    /// </summary>
    internal static class World
    {
        /// <summary>
        /// This is the inactive parent of every object made by Make, so components on those prefabs
        /// stay inactive, like a scene's assets.
        /// </summary>
        private static GameObject holder;
        internal static readonly Dictionary<string, GameObject> Items = new Dictionary<string, GameObject>();
        internal static readonly List<GameObject> Pieces = new List<GameObject>();
        internal static readonly List<Recipe> Recipes = new List<Recipe>();

        private static GameObject Make(string name, Transform parent = null)
        {
            GameObject go = new GameObject(name);
            // Parts are parented to the given object, for example a smelter's switches; everything
            // else goes under holder.
            go.transform.SetParent(parent ? parent : holder.transform, false);
            return go;
        }

        private static void Box(GameObject owner, Vector3 center, Vector3 size)
        {
            BoxCollider box = owner.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }

        private static ItemDrop Item(string name, int maxStack)
        {
            GameObject go = Make(name);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            // Each item points back at its own prefab, which is what Program's equip verb matches
            // by name.
            drop.m_itemData.m_dropPrefab = go;
            Items[name] = go;
            return drop;
        }

        /// <summary>
        /// Items must already exist for the name passed in; Build makes all of them before any
        /// piece or recipe.
        /// </summary>
        private static Piece.Requirement Cost(string item, int amount)
            => new Piece.Requirement { m_resItem = Items[item].GetComponent<ItemDrop>(), m_amount = amount };

        private static GameObject Piece(string name, string label, Vector3 size, bool supports, params Piece.Requirement[] cost)
        {
            GameObject go = Make(name);
            go.AddComponent<ZNetView>();
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = label;
            piece.m_resources = cost;
            go.AddComponent<WearNTear>().m_supports = supports;
            // The box is centred at half the height, so the piece rests on its origin: the smelter
            // is 2.4 tall, so its centre is at 1.2 and it spans y 0 to 2.4.
            Box(go, new Vector3(0f, size.y / 2f, 0f), size);
            Pieces.Add(go);
            return go;
        }

        /// <summary>
        /// Every chest costs 10 Wood. Its grid holds width × height slots: 5 × 2 = 10 for the wood
        /// chest and 6 × 4 = 24 for the larger one.
        /// </summary>
        private static void Chest(string name, string label, Vector3 size, int width, int height)
        {
            GameObject go = Piece(name, label, size, false, Cost("Wood", 10));
            go.GetComponent<Piece>().m_notOnTiltingSurface = true;
            Container box = go.AddComponent<Container>();
            box.m_name = label;
            box.m_width = width;
            box.m_height = height;
        }

        private static Recipe Recipe(string item, bool onlyOne, params Piece.Requirement[] cost)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item;
            recipe.m_item = Items[item].GetComponent<ItemDrop>();
            // A true value here marks the recipe as one that CraftLockGuard checks.
            recipe.m_requireOnlyOneIngredient = onlyOne;
            recipe.m_resources = cost;
            Recipes.Add(recipe);
            return recipe;
        }

        /// <summary>
        /// The lists are cleared first so each session starts empty, and holder is deactivated
        /// before anything is parented to it.
        /// </summary>
        internal static void Build()
        {
            Items.Clear();
            Pieces.Clear();
            Recipes.Clear();
            holder = new GameObject("Prefabs");
            holder.SetActive(false);
            foreach (string name in new[] { "Wood", "FineWood", "Stone", "Iron", "CopperOre", "Copper", "Coal", "Resin", "AncientSeed", "Raspberry", "BoneFragments", "Torch" })
                Item(name, 50);
            // The hammer stacks to 1, and its piece table is filled only after every piece exists.
            ItemDrop hammer = Item("Hammer", 1);
            PieceTable table = ScriptableObject.CreateInstance<PieceTable>();
            hammer.m_itemData.m_shared.m_buildPieces = table;

            Chest("piece_chest_wood", "$piece_chestwood", new Vector3(1.2f, 0.8f, 0.8f), 5, 2);
            Chest("piece_chest", "$piece_chest", new Vector3(1.6f, 1f, 1f), 6, 4);

            GameObject smelter = Piece("smelter", "$piece_smelter", new Vector3(1.6f, 2.4f, 1.6f), true, Cost("Stone", 20));
            Smelter smelting = smelter.AddComponent<Smelter>();
            smelting.m_name = "$piece_smelter";
            smelting.m_fuelItem = Items["Coal"].GetComponent<ItemDrop>();
            smelting.m_conversion.Add(new Smelter.ItemConversion { m_from = Items["CopperOre"].GetComponent<ItemDrop>(), m_to = Items["Copper"].GetComponent<ItemDrop>() });
            // The ore and fuel switches are children of the smelter, so GetComponentInParent from
            // a hovered switch finds the smelter. Both sit 0.9 in front of it on negative z, the
            // ore switch 1.4 up and the fuel switch 0.6 up.
            GameObject ore = Make("add_ore", smelter.transform), fuel = Make("add_fuel", smelter.transform);
            ore.transform.localPosition = new Vector3(0f, 1.4f, -0.9f);
            fuel.transform.localPosition = new Vector3(0f, 0.6f, -0.9f);
            Box(ore, Vector3.zero, new Vector3(0.6f, 0.4f, 0.2f));
            Box(fuel, Vector3.zero, new Vector3(0.6f, 0.4f, 0.2f));
            smelting.m_addOreSwitch = ore.AddComponent<Switch>();
            smelting.m_addWoodSwitch = fuel.AddComponent<Switch>();

            GameObject shield = Piece("piece_shieldgenerator", "$piece_shieldgenerator", new Vector3(1.2f, 2f, 1.2f), true, Cost("Iron", 5));
            ShieldGenerator generator = shield.AddComponent<ShieldGenerator>();
            generator.m_fuelItems.Add(Items["BoneFragments"].GetComponent<ItemDrop>());

            Piece("sign", "$piece_sign", new Vector3(0.8f, 0.5f, 0.05f), true, Cost("Wood", 1)).AddComponent<Sign>();
            // This must follow every Piece call, so the table lists both chests, the smelter, the
            // shield generator and the sign.
            foreach (GameObject piece in Pieces) table.m_pieces.Add(piece);

            Recipe("Hammer", false, Cost("Wood", 3), Cost("Stone", 2));
            // Torch is the only recipe here that needs just one ingredient.
            Recipe("Torch", true, Cost("Wood", 1), Cost("Resin", 1));
        }

        /// <summary>The scene's objects: network, prefab tables, object database, screens and the ground.</summary>
        internal static ZNet Start()
        {
            ZNet net = new GameObject("ZNet").AddComponent<ZNet>();
            GameObject sceneObject = new GameObject("ZNetScene");
            // The object is inactive while its component is added, so the prefab list is filled
            // before the component wakes on SetActive(true).
            sceneObject.SetActive(false);
            ZNetScene scene = sceneObject.AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(Pieces);
            scene.m_prefabs.AddRange(Items.Values);
            sceneObject.SetActive(true);
            GameObject dbObject = new GameObject("ObjectDB");
            // Likewise, ObjectDB wakes only after its items and recipes are in place, so a patch
            // on its Awake already sees Hammer, FineWood and Iron.
            dbObject.SetActive(false);
            ObjectDB db = dbObject.AddComponent<ObjectDB>();
            db.m_items.AddRange(Items.Values);
            db.m_recipes.AddRange(Recipes);
            dbObject.SetActive(true);
            foreach (System.Type screen in new[] { typeof(ZoneSystem), typeof(Hud), typeof(MessageHud), typeof(Chat), typeof(InventoryGui) })
                new GameObject(screen.Name).AddComponent(screen);
            GameObject ground = new GameObject("ground");
            // The ground is 1000 by 1000 with its top face at y 0.
            Box(ground, new Vector3(0f, -0.5f, 0f), new Vector3(1000f, 1f, 1000f));
            ground.AddComponent<Heightmap>();
            return net;
        }
    }
}
