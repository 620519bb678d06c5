// Stand-in for the game's interface classes (InventoryGui, Hud, MessageHud, Localize, UIGamePad), for running the plug-in outside the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

internal static class GuiBuild
{
    internal static RectTransform Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pos, Vector2 size, params Type[] comps)
    {
        var all = new List<Type> { typeof(RectTransform) };
        all.AddRange(comps);
        var go = new GameObject(name, all.ToArray());
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = pos; rt.sizeDelta = size;
        return rt;
    }

    internal static void Stretch(RectTransform rt) { rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero; }

    internal static TMP_Text Text(Transform parent, string text)
    {
        var rt = Rect("Text", parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, typeof(TextMeshProUGUI), typeof(Localize));
        Stretch(rt);
        var t = rt.GetComponent<TMP_Text>();
        t.text = text;
        return t;
    }

    internal static Button Button(string name, Transform parent, string label, Vector2 pos, UnityAction onClick)
    {
        var rt = Rect(name, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), pos, new Vector2(100f, 40f), typeof(Image), typeof(Button), typeof(UIGamePad));
        var b = rt.GetComponent<Button>();
        b.targetGraphic = rt.GetComponent<Image>();
        Text(rt, label);
        b.onClick.AddListener(onClick);
        return b;
    }
}

// translates its text once through Localization
public class Localize : MonoBehaviour
{
    private void Start() { var t = GetComponent<TMP_Text>(); if (t != null) t.text = Localization.instance.Localize(t.text); }
}

public class UIGamePad : MonoBehaviour { public string m_zinputKey = ""; }

public class InventoryGui : MonoBehaviour
{
    private static InventoryGui m_instance;
    public static InventoryGui instance => m_instance;

    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_recipeListRoot;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public Button m_repairButton;
    public Button m_craftButton;
    public bool m_craftUpgradeTab;
    private bool m_visible;
    private Container m_currentContainer;
    private GameObject m_dragGo;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    public int m_repaired;

    // builds its own window: inventory root with a player panel and the crafting panel with its tabs
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_instance = this;
        // The window is built in code only when no references were assigned; in the game this
        // window and all its references come ready-made from its prefab.
        if (m_inventoryRoot == null)
        {
            m_inventoryRoot = GuiBuild.Rect("root", transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            GuiBuild.Stretch(m_inventoryRoot);
            m_player = GuiBuild.Rect("Player", m_inventoryRoot, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-300f, -20f), new Vector2(600f, 300f), typeof(Image));
            m_container = GuiBuild.Rect("Container", m_inventoryRoot, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-300f, 320f), new Vector2(600f, 300f), typeof(Image));
            m_crafting = GuiBuild.Rect("Crafting", m_inventoryRoot, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(40f, -40f), new Vector2(560f, 700f), typeof(Image));
            m_tabCraft = GuiBuild.Button("TabCraft", m_crafting, "$inventory_craftbutton", new Vector2(10f, -10f), OnTabCraftPressed);
            m_tabUpgrade = GuiBuild.Button("TabUpgrade", m_crafting, "$inventory_upgradebutton", new Vector2(116f, -10f), OnTabUpgradePressed);
            m_recipeListRoot = GuiBuild.Rect("RecipeList", m_crafting, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(10f, -60f), new Vector2(260f, 560f));
            m_repairButton = GuiBuild.Button("RepairButton", m_crafting, "$inventory_repairbutton", new Vector2(10f, -640f), OnRepairPressed);
            m_craftButton = GuiBuild.Button("CraftButton", m_crafting, "$inventory_craftbutton", new Vector2(440f, -640f), () => { });
            m_container.gameObject.SetActive(false);
        }
        m_tabCraft.interactable = false;
        m_inventoryRoot.gameObject.SetActive(false);
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        m_inventoryRoot.gameObject.SetActive(true);
        m_container.gameObject.SetActive(container != null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        SetupDragItem(null, null, 1);
        m_currentContainer = null;
        m_inventoryRoot.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTabCraftPressed() { m_craftUpgradeTab = false; m_tabCraft.interactable = false; m_tabUpgrade.interactable = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTabUpgradePressed() { m_craftUpgradeTab = true; m_tabCraft.interactable = true; m_tabUpgrade.interactable = false; }

    private void OnRepairPressed() { RepairOneItem(); }

    // repairs the first worn item that the current place can repair
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RepairOneItem()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
        {
            if (!it.m_shared.m_useDurability || it.m_durability >= it.GetMaxDurability() || !CanRepair(it)) continue;
            it.m_durability = it.GetMaxDurability();
            m_repaired++;
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_repaired " + it.m_shared.m_name));
            return;
        }
    }

    // repairable by its own data; needs its recipe's station (if any) as the player's current one
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanRepair(ItemDrop.ItemData item)
    {
        if (item == null || !item.m_shared.m_canBeReparied) return false;
        Player p = Player.m_localPlayer;
        if (p != null && p.NoCostCheat()) return true;
        Recipe r = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
        if (r == null) return false;
        CraftingStation need = r.m_repairStation != null ? r.m_repairStation : r.m_craftingStation;
        if (need == null) return true;
        CraftingStation at = p != null ? p.GetCurrentCraftingStation() : null;
        return at != null && at.m_name == need.m_name && at.GetLevel() >= r.m_minStationLevel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) { UnityEngine.Object.Destroy(m_dragGo); m_dragGo = null; }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null) return;
        m_dragGo = GuiBuild.Rect("DragItem", m_inventoryRoot, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(64f, 64f), typeof(Image)).gameObject;
        m_dragGo.GetComponent<Image>().sprite = item.GetIcon();
    }

    public void BeginDrag(ItemDrop.ItemData item, Inventory inventory, int amount) { SetupDragItem(item, inventory, amount); }
}

public class Hud : MonoBehaviour
{
    private static Hud m_instance;
    public static Hud instance => m_instance;

    public CanvasGroup m_loadingScreen;
    public Image m_loadingImage;
    public TMP_Text m_loadingProgress;
    public TMP_Text m_loadingTip;

    // builds the black loading cover: backdrop, picture holder with the loading image, progress text
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_instance = this;
        // The cover is created here only when none was assigned; in the game the loading screen is
        // part of the HUD prefab and is not built in code.
        if (m_loadingScreen != null) return;
        var cover = GuiBuild.Rect("LoadingBlack", transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, typeof(CanvasGroup), typeof(Image));
        GuiBuild.Stretch(cover);
        cover.GetComponent<Image>().color = Color.black;
        m_loadingScreen = cover.GetComponent<CanvasGroup>();
        var holder = GuiBuild.Rect("Loading", cover, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        GuiBuild.Stretch(holder);
        var img = GuiBuild.Rect("LoadingImage", holder, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, typeof(Image));
        GuiBuild.Stretch(img);
        m_loadingImage = img.GetComponent<Image>();
        m_loadingProgress = GuiBuild.Text(GuiBuild.Rect("Progress", cover, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-200f, 80f), new Vector2(400f, 40f)), "$menu_loading");
        m_loadingTip = GuiBuild.Text(GuiBuild.Rect("Tip", cover, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-300f, 140f), new Vector2(600f, 40f)), "");
    }

    private void Update() { UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime); }

    // black while there is no live player; then fades out over one second and hides
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBlackScreen(Player player, float dt)
    {
        if (m_loadingScreen == null) return;
        if (player == null || player.IsDead())
        {
            m_loadingScreen.gameObject.SetActive(true);
            m_loadingScreen.alpha = 1f;
            return;
        }
        if (!m_loadingScreen.gameObject.activeSelf) return;
        m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, 0f, dt);
        if (m_loadingScreen.alpha <= 0f) m_loadingScreen.gameObject.SetActive(false);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    private static MessageHud m_instance;
    public static MessageHud instance => m_instance;

    public readonly List<string> m_messages = new List<string>();

    private void Awake() { m_instance = this; }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    // records the message and prints it, as the game shows it on screen
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFirst = false)
    {
        string t = Localization.instance.Localize(text);
        if (amount > 0) t += " x" + amount;
        if (insertFirst) m_messages.Insert(0, t); else m_messages.Add(t);
        Console.WriteLine("[MessageHud " + type + "] " + t);
    }
}
