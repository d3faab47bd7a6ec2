// Stand-in for the game's characters: Humanoid (equipment and messages) and Player (looking,
// hovering, interacting, building with a placement ghost and crafting requirements), ZInput and
// GameCamera. The local player reads Input each frame; the host sets where it looks.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    protected ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
    }

    /// <summary>Puts a carried item in the right hand; the previous one goes back to the pack.</summary>
    public virtual bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.GetAllItems().Contains(item)) return false;
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensivePlacement, NotInDungeon, NeedCultivated, NeedDirt, NeedGround, NoRayHits }

    public const int GhostLayer = 29;
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public long m_playerID;
    public Vector3 m_lookDir = Vector3.forward;
    public bool m_dead, m_teleporting, m_noPlacementCost;
    private GameObject m_hovering;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private int m_manualSnapPoint = -1;
    private bool m_altPlace;
    private int m_interactMask = ~(1 << GhostLayer);
    private int m_placeRayMask = ~(1 << GhostLayer);
    private PieceTable m_buildPieces;
    private GameObject m_selectedPiece;

    private void Awake() => s_players.Add(this);
    private void OnDestroy() { s_players.Remove(this); if (m_placementGhost) Destroy(m_placementGhost); }

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    /// <summary>
    /// Always false here; the game's Player reports whether the intro sequence is playing.
    /// </summary>
    public bool InIntro() => false;
    public bool NoCostCheat() => m_noPlacementCost;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public GameObject GetHoverObject() => m_hovering;
    private bool TakeInput() => !InventoryGui.IsVisible() && !Menu.IsVisible();

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public override bool EquipItem(ItemDrop.ItemData item)
    {
        if (!base.EquipItem(item)) return false;
        m_buildPieces = item.m_shared.m_buildPieces;
        SetSelectedPiece(null);
        return true;
    }

    /// <summary>Picks a piece of the tool's build table and shows its ghost; null leaves build mode.</summary>
    public bool SetSelectedPiece(GameObject prefab)
    {
        if (m_placementGhost) Destroy(m_placementGhost);
        m_placementGhost = null;
        m_selectedPiece = prefab && m_buildPieces && m_buildPieces.m_pieces.Contains(prefab) ? prefab : null;
        if (!m_selectedPiece) return prefab == null;
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(m_selectedPiece);
        ZNetView.m_forceDisableInit = false;
        m_placementGhost.name = m_selectedPiece.name;
        foreach (Transform part in m_placementGhost.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = GhostLayer;
        return true;
    }

    private void Update()
    {
        if (this != m_localPlayer || m_dead) return;
        UpdateHover();
        if (m_placementGhost) UpdatePlacementGhost(false);
        if (TakeInput() && Input.GetKeyDown(KeyCode.E) && m_hovering)
            m_hovering.GetComponentInParent<Interactable>()?.Interact(this, false, false);
        SetControls(Vector3.zero, Input.GetMouseButtonDown(0), Input.GetMouseButton(0), false, false,
            Input.GetMouseButtonDown(1), Input.GetMouseButton(1), false, false, false, false);
    }

    private void UpdateHover()
    {
        m_hovering = Physics.Raycast(GetEyePoint(), m_lookDir, out RaycastHit hit, 5f, m_interactMask, QueryTriggerInteraction.Ignore)
            ? hit.collider.gameObject : null;
    }

    /// <summary>Attack places the selected piece in build mode; the other controls move and fight, which the stand-in leaves out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun)
    {
        if (attack && m_placementGhost && TakeInput()) TryPlacePiece(m_selectedPiece.GetComponent<Piece>());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        // The water argument is ignored and waterSurface is always null here; the game's version
        // also tests the water surface when asked to.
        waterSurface = null;
        if (Physics.Raycast(GetEyePoint(), m_lookDir, out RaycastHit hit, 50f, m_placeRayMask, QueryTriggerInteraction.Ignore) && hit.collider)
        {
            point = hit.point;
            normal = hit.normal;
            piece = hit.collider.GetComponentInParent<Piece>();
            heightmap = hit.collider.GetComponent<Heightmap>();
            return true;
        }
        point = normal = Vector3.zero;
        piece = null;
        heightmap = null;
        return false;
    }

    /// <summary>The closest pair of the ghost's snap points and nearby pieces' snap points within maxSnapDistance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces)
    {
        a = b = null;
        float best = maxSnapDistance;
        pieces.Clear();
        pieces.AddRange(Piece.GetAllPieces().Where(p => p && p.gameObject != ghost.gameObject && Vector3.Distance(p.transform.position, ghost.position) < 10f));
        List<Transform> own = SnapPoints(ghost);
        foreach (Piece other in pieces)
            foreach (Transform target in SnapPoints(other.transform))
                foreach (Transform source in own)
                {
                    float distance = Vector3.Distance(source.position, target.position);
                    if (distance > best) continue;
                    best = distance;
                    a = source;
                    b = target;
                }
        return a != null;
    }

    private static List<Transform> SnapPoints(Transform root)
    {
        List<Transform> points = new List<Transform>();
        foreach (Transform child in root.GetComponentsInChildren<Transform>())
            if (child.CompareTag("snappoint")) points.Add(child);
        return points;
    }

    /// <summary>
    /// Puts the ghost where the player looks, snapped to the nearest snap point, and judges the
    /// spot: a hit piece that carries no support, or a slope under a piece that needs level
    /// ground, makes it invalid.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!m_placementGhost) return;
        Piece piece = m_placementGhost.GetComponent<Piece>();
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece hitPiece, out Heightmap heightmap, out Collider water, piece.m_waterPiece || piece.m_noInWater))
        {
            m_placementStatus = PlacementStatus.NoRayHits;
            m_placementGhost.SetActive(false);
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementStatus = PlacementStatus.Valid;
        // Unlike the game, this stub never rotates the ghost. It judges the spot only by support,
        // tilt, snapping and wards.
        m_placementGhost.transform.position = point;
        WearNTear support = hitPiece ? hitPiece.GetComponent<WearNTear>() : null;
        if (support && !support.m_supports) m_placementStatus = PlacementStatus.Invalid;
        if (piece.m_notOnTiltingSurface && normal.y < 0.8f) m_placementStatus = PlacementStatus.Invalid;
        if (FindClosestSnapPoints(m_placementGhost.transform, 0.5f, out Transform a, out Transform b, new List<Piece>()))
            m_placementGhost.transform.position += b.position - a.position;
        if (m_placementStatus == PlacementStatus.Valid && !PrivateArea.CheckAccess(m_placementGhost.transform.position, 0f, flashGuardStone))
            m_placementStatus = PlacementStatus.PrivateZone;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    private void SetPlacementGhostValid(bool valid)
    {
        foreach (Renderer renderer in m_placementGhost.GetComponentsInChildren<Renderer>())
            if (renderer.sharedMaterial) renderer.sharedMaterial.color = valid ? Color.white : Color.red;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(true);
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        if (!NoCostCheat())
        {
            if (piece.m_resources.Any(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount))
            {
                Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return false;
            }
            foreach (Piece.Requirement r in piece.m_resources) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        }
        GameObject placed = Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        placed.GetComponent<Piece>().SetCreator(GetPlayerID());
        return true;
    }

    /// <summary>Whether the inventory holds every requirement of the recipe at that quality, times amount.</summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        // qualityLevel and discover are ignored here. Each requirement counts its flat m_amount,
        // whereas the game scales requirements by quality level.
        return recipe.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount * amount);
    }

    /// <summary>The first requirement of the recipe that the inventory holds enough of, as one of its items.</summary>
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        // In this stub extraAmount is always 0 and qualityLevel is ignored. The game's version
        // scales each requirement by quality level.
        extraAmount = 0;
        foreach (Piece.Requirement r in recipe.m_resources)
        {
            amount = r.m_amount * craftMultiplier;
            string name = r.m_resItem.m_itemData.m_shared.m_name;
            if (inventory.CountItems(name) >= amount) return inventory.GetAllItems().First(i => i.m_shared.m_name == name);
        }
        amount = 0;
        return null;
    }
}

public static class ZInput
{
    public static bool IsNonClassicFunctionality() => false;
    public static bool IsGamepadActive() => false;

    /// <summary>Keyboard bindings only: AltPlace is Left Shift.</summary>
    public static bool GetButton(string name) => name == "AltPlace" && Input.GetKey(KeyCode.LeftShift);
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
}
