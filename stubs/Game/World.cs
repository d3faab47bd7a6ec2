// Stand-in for the game's building pieces and stations: Piece, WearNTear (structural support),
// PieceTable, PrivateArea (wards), Sign, Heightmap (the ground), Smelter with its Switches, and
// ShieldGenerator. The stand-in world is flat ground at height 0.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true, m_waterPiece, m_noInWater, m_notOnTiltingSurface;
    public Requirement[] m_resources = new Requirement[0];
    private static readonly List<Piece> s_allPieces = new List<Piece>();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    public static List<Piece> GetAllPieces() => s_allPieces;
    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator") : 0L;
    public void SetCreator(long uid) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("creator", uid); }
}

public class PieceTable : ScriptableObject
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class WearNTear : MonoBehaviour
{
    /// <summary>Layers that carry support: everything but placement ghosts.</summary>
    public const int SupportMask = ~(1 << Player.GhostLayer);
    public bool m_supports = true;
    public float m_support = 100f;
    public GameObject m_new, m_worn, m_broken;
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    private static readonly Collider[] s_tempColliders = new Collider[128];
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
    }

    private void OnDestroy() => s_allInstances.Remove(this);

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    /// <summary>A placed piece without support falls apart.</summary>
    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateSupport();
        if (m_support <= 0f)
        {
            Debug.Log(gameObject.name + " collapsed for lack of support");
            Destroy(gameObject);
        }
    }

    private bool Extent(out Bounds bounds)
    {
        bounds = default;
        bool found = false;
        foreach (Collider c in GetComponentsInChildren<Collider>())
        {
            if (!c.enabled || c.isTrigger) continue;
            if (found) bounds.Encapsulate(c.bounds);
            else { bounds = c.bounds; found = true; }
        }
        return found;
    }

    /// <summary>
    /// Ground gives full support; otherwise the best supporting neighbour that overlaps this piece
    /// passes on most of its own, less for a neighbour beside than below.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSupport()
    {
        if (!Extent(out Bounds bounds)) return;
        // The game's WearNTear takes its support values and losses from the piece's material. This
        // stub uses a fixed 100 on the ground and fixed factors: 0.9 from a neighbour below and
        // 0.5 from one beside.
        if (bounds.min.y <= 0.05f) { m_support = 100f; return; }
        float best = 0f;
        int count = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents, s_tempColliders, Quaternion.identity, SupportMask);
        for (int i = 0; i < count; i++)
        {
            WearNTear other = s_tempColliders[i].GetComponentInParent<WearNTear>();
            if (!other || other == this) continue;
            if (other.transform.position.y < transform.position.y - 0.05f)
            {
                if (other.m_supports) best = Mathf.Max(best, other.m_support * 0.9f);
            }
            else if (other.m_supports) best = Mathf.Max(best, other.m_support * 0.5f);
        }
        Array.Clear(s_tempColliders, 0, count);
        m_support = best < 1f ? 0f : best;
    }
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    private bool IsEnabled() => m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled", true);
    private bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;
    private bool IsPermitted(long playerID) => m_nview.GetZDO().GetString("permitted").Split(',').Contains(playerID.ToString());

    /// <summary>Stand-in for the ward's permit interaction.</summary>
    public void AddPermitted(long playerID) => m_nview.GetZDO().Set("permitted", m_nview.GetZDO().GetString("permitted") + "," + playerID);

    /// <summary>The local player may act at a point unless an enabled ward covers it that neither they built nor permits them.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // flash and wardCheck are ignored here; the game's version flashes the covering ward when
        // flash is set.
        long playerID = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
            if (area.IsEnabled() && area.IsInside(point, radius) && area.m_piece.GetCreator() != playerID && !area.IsPermitted(playerID))
                return false;
        return true;
    }
}

public class Sign : MonoBehaviour
{
    private ZNetView m_nview;
    private void Awake() => m_nview = GetComponent<ZNetView>();
    public string GetText() => m_nview.GetZDO().GetString("text");
    public void SetText(string text) => m_nview.GetZDO().Set("text", text);
}

/// <summary>Marks the ground's collider.</summary>
public class Heightmap : MonoBehaviour
{
}

public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "", m_name = "";
    public Func<Switch, Humanoid, ItemDrop.ItemData, bool> m_onUse;
    public Func<string> m_onHover;

    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText);
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character, null);
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10, m_maxFuel = 20, m_fuelPerProduct = 1;
    public float m_secPerProduct = 1f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Switch m_addOreSwitch, m_addWoodSwitch;
    /// <summary>Products dropped at the smelter's output and not yet picked up.</summary>
    public readonly List<ItemDrop.ItemData> m_output = new List<ItemDrop.ItemData>();
    private ZNetView m_nview;
    private float m_progress;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_addOreSwitch)
        {
            m_addOreSwitch.m_onUse = (s, user, item) => OnAdd(user, true);
            m_addOreSwitch.m_onHover = () => Localization.instance.Localize(m_name + " (" + GetQueueSize() + "/" + m_maxOre + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add");
        }
        if (m_addWoodSwitch)
        {
            m_addWoodSwitch.m_onUse = (s, user, item) => OnAdd(user, false);
            m_addWoodSwitch.m_onHover = () => Localization.instance.Localize(m_name + " ($piece_smelter_fuel " + GetFuel() + "/" + m_maxFuel + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add");
        }
    }

    private ZDO Data => m_nview.GetZDO();
    public int GetFuel() => Data.GetInt("fuel");
    public int GetQueueSize() => Data.GetString("queue").Split(',', StringSplitOptions.RemoveEmptyEntries).Length;
    public bool IsItemAllowed(string itemName) => m_conversion.Any(c => c.m_from.name == itemName);

    /// <summary>Adds one ore to the queue, when it is one the smelter takes and there is room.</summary>
    public bool AddOre(string itemName)
    {
        if (!IsItemAllowed(itemName) || GetQueueSize() >= m_maxOre) return false;
        string queue = Data.GetString("queue");
        Data.Set("queue", queue.Length == 0 ? itemName : queue + "," + itemName);
        return true;
    }

    public bool AddFuel()
    {
        if (GetFuel() >= m_maxFuel) return false;
        Data.Set("fuel", GetFuel() + 1);
        return true;
    }

    private bool OnAdd(Humanoid user, bool ore)
    {
        Inventory inventory = ((Player)user).GetInventory();
        ItemDrop.ItemData item = ore ? inventory.GetAllItems().FirstOrDefault(i => IsItemAllowed(i.m_dropPrefab.name))
            : inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == m_fuelItem.name);
        if (item == null || !(ore ? AddOre(item.m_dropPrefab.name) : AddFuel()))
        {
            user.Message(MessageHud.MessageType.Center, ore ? "$msg_noprocessableitems" : "$msg_outof " + m_fuelItem.m_itemData.m_shared.m_name);
            return false;
        }
        inventory.RemoveItem(item.m_shared.m_name, 1);
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        return true;
    }

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || GetQueueSize() == 0 || GetFuel() < m_fuelPerProduct) return;
        m_progress += Time.deltaTime;
        if (m_progress < m_secPerProduct) return;
        m_progress = 0f;
        string[] queue = Data.GetString("queue").Split(',');
        Data.Set("queue", string.Join(",", queue.Skip(1)));
        Data.Set("fuel", GetFuel() - m_fuelPerProduct);
        Spawn(queue[0], 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(string ore, int stack)
    {
        // The game's Smelter drops the product into the world at its output point; this stub only
        // appends it to m_output.
        ItemDrop product = m_conversion.First(c => c.m_from.name == ore).m_to;
        ItemDrop.ItemData item = product.m_itemData.Clone();
        item.m_dropPrefab = product.gameObject;
        item.m_stack = stack;
        m_output.Add(item);
    }
}

public class ShieldGenerator : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Shield generator";
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;
    private ZNetView m_nview;

    private void Start() => m_nview = GetComponent<ZNetView>();

    public int GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt("fuel") : 0;
    public bool IsFuelItem(string itemName) => m_fuelItems.Any(f => f.name == itemName);

    public bool AddFuel(string itemName)
    {
        if (!IsFuelItem(itemName) || GetFuel() >= m_maxFuel) return false;
        m_nview.GetZDO().Set("fuel", GetFuel() + 1);
        return true;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + " ($piece_smelter_fuel " + GetFuel() + "/" + m_maxFuel + ")");
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Inventory inventory = ((Player)user).GetInventory();
        ItemDrop.ItemData item = inventory.GetAllItems().FirstOrDefault(i => IsFuelItem(i.m_dropPrefab.name));
        if (hold || item == null || !AddFuel(item.m_dropPrefab.name)) return false;
        inventory.RemoveItem(item.m_shared.m_name, 1);
        return true;
    }
}
