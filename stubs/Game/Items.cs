// Stand-in for the game's items and storage: ItemDrop/ItemData, Inventory, Container (a chest that
// opens through RPCs to its owner and saves its items in its ZDO), ObjectDB and Recipe.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100f;
        public bool m_cheated, m_equipped;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name && m_variant == other.m_variant;
    }

    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public PieceTable m_buildPieces;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;
    public Action m_onChanged;

    public Inventory(string name, int w, int h) { m_width = w; m_height = h; }
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetAllItemsInGridOrder() => m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int NrOfItems() => m_inventory.Count;
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public void Changed() => m_onChanged?.Invoke();

    private bool FreeSlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { slot = new Vector2i(x, y); return true; }
        slot = default;
        return false;
    }

    /// <summary>Adds a stack of a prefab's item, filling existing stacks first; false when it does not fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (!stack.IsSameType(item) || stack.m_quality != item.m_quality) continue;
            int room = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            if (room <= 0) continue;
            stack.m_stack += room;
            item.m_stack -= room;
        }
        while (item.m_stack > 0 && FreeSlot(out Vector2i slot))
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Math.Min(item.m_stack, Math.Max(1, item.m_shared.m_maxStackSize));
            part.m_gridPos = slot;
            item.m_stack -= part.m_stack;
            m_inventory.Add(part);
        }
        Changed();
        return item.m_stack == 0;
    }

    public void RemoveItem(ItemDrop.ItemData item) { m_inventory.Remove(item); Changed(); }

    public bool RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        Changed();
        return amount == 0;
    }

    /// <summary>Moves amount of item from another inventory onto slot (x, y), merging with a stack of the same type there.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (amount <= 0 || amount > item.m_stack) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (!there.IsSameType(item) || there.m_quality != item.m_quality || there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
            there.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            part.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(part);
        }
        item.m_stack -= amount;
        if (item.m_stack == 0) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
        Changed();
        return true;
    }

    /// <summary>Moves every item of another inventory into this one, as far as it fits.</summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToList())
        {
            AddItem(item);
            if (item.m_stack == 0) fromInventory.m_inventory.Remove(item);
        }
        fromInventory.Changed();
    }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Chest";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public GameObject m_open, m_closed;
    /// <summary>Items a newly built chest starts with.</summary>
    public List<GameObject> m_defaultItems;
    private Inventory m_inventory;
    private ZNetView m_nview;
    private Piece m_piece;
    private string m_saved = "";

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_width, m_height);
        if (!m_nview || !m_nview.IsValid()) return;
        m_inventory.m_onChanged = Save;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenResponse);
        m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllResponse);
        m_nview.Register<long>("RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("StackResponse", RPC_StackResponse);
        if (m_defaultItems != null)
            foreach (GameObject item in m_defaultItems) m_inventory.AddItem(item, 1);
    }

    public Inventory GetInventory() => m_inventory;
    public string GetHoverName() => m_name;
    public bool IsOwner() => m_nview.IsOwner();
    public bool IsInUse() => m_nview.IsValid() && m_nview.GetZDO().GetBool("InUse");

    public void SetInUse(bool inUse)
    {
        if (!m_nview.IsOwner() || IsInUse() == inUse) return;
        m_nview.GetZDO().Set("InUse", inUse);
        if (m_open) m_open.SetActive(inUse);
        if (m_closed) m_closed.SetActive(!inUse);
    }

    public string GetHoverText()
    {
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false))
            return Localization.instance.Localize(m_name + "\n$piece_noaccess");
        string text = m_inventory.NrOfItems() == 0 ? m_name + " ( $piece_container_empty )" : m_name;
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return true;
        long playerID = ((Player)character).GetPlayerID();
        if (!CheckAccess(playerID))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RequestOpen", playerID);
        return true;
    }

    private bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || (m_piece && m_piece.GetCreator() == playerID);

    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = !IsInUse() && CheckAccess(playerID);
        // The opener becomes the owner, so it can clear InUse when it closes.
        if (granted)
        {
            SetInUse(true);
            m_nview.GetZDO().SetOwner(uid);
        }
        m_nview.InvokeRPC(uid, "OpenRespons", granted);
    }

    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (granted) InventoryGui.instance.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    /// <summary>Takes every item into the local player's inventory, after the owner grants it.</summary>
    public void TakeAll() => m_nview.InvokeRPC("RequestTakeAll", Player.m_localPlayer.GetPlayerID());

    /// <summary>Stacks the local player's items of types already in the chest, after the owner grants it.</summary>
    public void StackAll() => m_nview.InvokeRPC("RequestStack", Player.m_localPlayer.GetPlayerID());

    private void RPC_RequestTakeAll(long uid, long playerID) => m_nview.InvokeRPC(uid, "TakeAllRespons", !IsInUse() && CheckAccess(playerID));
    private void RPC_RequestStack(long uid, long playerID) => m_nview.InvokeRPC(uid, "StackResponse", !IsInUse() && CheckAccess(playerID));

    private void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (granted) Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    private void RPC_StackResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (!granted) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse"); return; }
        Inventory own = Player.m_localPlayer.GetInventory();
        foreach (ItemDrop.ItemData item in own.GetAllItems().ToList())
            if (m_inventory.GetAllItems().Any(i => i.IsSameType(item)) && m_inventory.AddItem(item.Clone()))
                own.RemoveItem(item);
    }

    private void Save()
    {
        // Stores the items as a semicolon-separated text list under "items"; the game instead
        // writes its inventory into a package and stores that package's base64 text, so data saved
        // by one cannot be loaded by the other.
        m_saved = string.Join(";", m_inventory.GetAllItems().Select(i => i.m_dropPrefab.name + "," + i.m_stack + "," + i.m_quality + "," + i.m_gridPos.x + "," + i.m_gridPos.y));
        m_nview.GetZDO().Set("items", m_saved);
    }

    /// <summary>Reloads the items when another peer changed the saved list.</summary>
    private void CheckForChanges()
    {
        if (!m_nview.IsValid()) return;
        string data = m_nview.GetZDO().GetString("items");
        if (data == m_saved) return;
        m_saved = data;
        m_inventory.GetAllItems().Clear();
        foreach (string row in data.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = row.Split(',');
            GameObject prefab = ObjectDB.instance.GetItemPrefab(f[0]);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = int.Parse(f[1]);
            item.m_quality = int.Parse(f[2]);
            item.m_gridPos = new Vector2i(int.Parse(f[3]), int.Parse(f[4]));
            m_inventory.GetAllItems().Add(item);
        }
    }

    private void Update() => CheckForChanges();
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public float m_qualityResultAmountMultiplier = 1f;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>
    /// The number of items one craft makes. A one-ingredient recipe makes more from a better
    /// ingredient: the local player's first ingredient that is in stock decides.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        int amount = m_amount;
        need = 0;
        singleReqItem = null;
        if (m_requireOnlyOneIngredient)
        {
            Player player = Player.m_localPlayer;
            singleReqItem = player.GetFirstRequiredItem(player.GetInventory(), this, quality, out need, out int extra, craftMultiplier);
            amount += (int)Math.Ceiling((singleReqItem.m_quality - 1) * m_amount * m_qualityResultAmountMultiplier);
        }
        return amount * craftMultiplier;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i && i.name == name);

    public Recipe GetRecipe(string itemName) => m_recipes.Find(r => r && r.m_item && r.m_item.name == itemName);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
    }
}

public enum GlobalKeys
{
    NoCraftCost,
    NoBuildCost
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<GlobalKeys> keys = new HashSet<GlobalKeys>();

    private void Awake() => instance = this;
    public bool GetGlobalKey(GlobalKeys key) => keys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => keys.Add(key);
}
