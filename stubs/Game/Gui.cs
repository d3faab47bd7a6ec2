// Stand-in for the game's screens: Hud (crosshair hover text), MessageHud (centre and corner
// messages), Chat (remarks above an object), InventoryGui (an open chest and crafting), Menu,
// Localization, and the string hash the game keys its prefabs by. What they would draw is kept
// as text, and the host is told through the Shown events.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // One multiply-and-xor pass over every character, unlike the game's version, which
            // alternates two running hashes over the characters and then combines them, so these
            // values do not equal the game's prefab hashes.
            int hash = 5381;
            foreach (char c in text) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public class Localization
{
    private static Localization s_instance;
    private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        { "piece_chestwood", "Chest" }, { "piece_chest", "Reinforced chest" }, { "piece_chestprivate", "Personal chest" },
        { "piece_container_empty", "Empty" }, { "piece_container_open", "Open" }, { "piece_noaccess", "No access" },
        { "KEY_Use", "E" }, { "piece_smelter", "Smelter" }, { "piece_smelter_add", "Add" }, { "piece_smelter_fuel", "Fuel" },
        { "msg_cantopen", "You can't open this" }, { "msg_inuse", "In use" }, { "msg_invalidplacement", "Invalid placement" },
        { "msg_missingrequirement", "Missing requirements" }, { "msg_added", "Added" }, { "msg_crafted", "Crafted" }
    };

    public static Localization instance => s_instance ??= new Localization();

    /// <summary>Replaces each $word with its text; an unknown word shows as [word].</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => Words.TryGetValue(m.Groups[1].Value, out string word) ? word : "[" + m.Groups[1].Value + "]");
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public static event Action<MessageType, string> Shown;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
        => Shown?.Invoke(type, Localization.instance.Localize(amount > 0 ? text + " x" + amount : text));
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private TextMeshProUGUI m_hoverName;

    private void Awake()
    {
        instance = this;
        m_hoverName = gameObject.AddComponent<TextMeshProUGUI>();
    }

    /// <summary>The text under the crosshair this frame.</summary>
    public string HoverText => m_hoverName.text;

    private void Update()
    {
        if (Player.m_localPlayer) UpdateCrosshair(Player.m_localPlayer, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player.GetHoverObject();
        Hoverable hoverable = hover ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public static event Action<GameObject, string, string> Shown;

    private void Awake() => instance = this;

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
        => Shown?.Invoke(talker, topic, text);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private Container m_currentContainer;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_multiCrafting;
    private int m_multiCraftAmount = 1;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_currentContainer;
    public Container GetContainer() => m_currentContainer;

    public void Show(Container container) => m_currentContainer = container;

    public void Hide()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    /// <summary>Stand-in for choosing a recipe and pressing Craft.</summary>
    public void Craft(Recipe recipe, int amount)
    {
        m_craftRecipe = recipe;
        m_craftUpgradeItem = null;
        m_multiCrafting = amount > 1;
        m_multiCraftAmount = amount;
        DoCrafting(Player.m_localPlayer);
    }

    /// <summary>Takes the requirements (one of them for a one-ingredient recipe) and adds the product.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        int quality = m_craftUpgradeItem == null ? 1 : m_craftUpgradeItem.m_quality + 1;
        bool free = player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        ItemDrop.ItemData single = m_craftRecipe.m_requireOnlyOneIngredient
            ? player.GetFirstRequiredItem(player.GetInventory(), m_craftRecipe, quality, out int need, out int extra, amount) : null;
        if (!free && (m_craftRecipe.m_requireOnlyOneIngredient ? single == null : !player.HaveRequirements(m_craftRecipe, false, quality, amount)))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        int made = m_craftRecipe.GetAmount(quality, out int needed, out ItemDrop.ItemData used, amount);
        if (!free)
        {
            if (used != null) player.GetInventory().RemoveItem(used.m_shared.m_name, needed);
            else
                foreach (Piece.Requirement r in m_craftRecipe.m_resources)
                    player.GetInventory().RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount * amount);
        }
        player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject, made);
        player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + m_craftRecipe.m_item.m_itemData.m_shared.m_name, made);
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private void Awake() => instance = this;
    /// <summary>
    /// Always false here, so the pause menu never counts as open; the game returns whether its menu
    /// is showing.
    /// </summary>
    public static bool IsVisible() => false;
}
