// Plain stand-in of the game (Valheim) for this project: the trader, the store window, the crafting
// panel (InventoryGui), the HUD, tooltips, localization, input, helpers and the console, with the
// plain behaviour the plug-in's flows use.
// StoreGui.FillList, SelectItem and GetSelectedItemIndex each call Trader.GetAvailableItems once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// UI, text, input, world and console classes cut down to what the trade and crafting flows use.
/// Trader lists rows gated by ZoneSystem global keys. StoreGui builds its own panel when none is
/// assigned and buys or sells through the local player's inventory. InventoryGui lists recipes and
/// crafts at once. Localization, UITooltip, Hud, ZInput and Terminal give simplified text, tooltip,
/// health-bar, key and command behaviour.
/// </summary>
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); }

public class Trader : MonoBehaviour, Interactable
{
    public string m_name = "Haldor";
    public List<TradeItem> m_items = new List<TradeItem>();
    public float m_standRange = 15f;
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_name = "";
        public string m_tooltip = "";
        public Sprite m_icon;
        public bool m_levelUpEffect;
        public EffectList m_buyPlayerEffects = new EffectList();
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public int m_incrementAmount;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        StoreGui.instance?.Show(this);
        return false;
    }
    /// <summary>The rows whose required global key is set in this world (or that need none).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems() =>
        m_items.Where(i => string.IsNullOrEmpty(i.m_requiredGlobalKey) || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey)).ToList();
    public string GetHoverName() => m_name;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    public Button m_buyButton;
    public Button m_sellButton;
    public RectTransform m_listRoot;
    public GameObject m_listElement;
    public Scrollbar m_listScroll;
    public ScrollRectEnsureVisible m_itemEnsureVisible;
    public TMP_Text m_coinText;
    public EffectList m_buyEffects = new EffectList();
    public EffectList m_sellEffects = new EffectList();
    public float m_hideDistance = 5f;
    public float m_itemSpacing = 64f;
    public ItemDrop m_coinPrefab;
    public RectTransform m_tooltipAnchor;
    private List<GameObject> m_itemList = new List<GameObject>();
    private Trader.TradeItem m_selectedItem;
    private Trader m_trader;
    private float m_itemlistBaseSize;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        if (m_rootPanel == null)
        {
            m_rootPanel = new GameObject("Store", typeof(RectTransform));
            m_rootPanel.transform.SetParent(transform, false);
            var list = new GameObject("ItemList", typeof(RectTransform)).AddComponent<ScrollRect>();
            list.transform.SetParent(m_rootPanel.transform, false);
            m_listRoot = new GameObject("Items", typeof(RectTransform)).GetComponent<RectTransform>();
            m_listRoot.SetParent(list.transform, false);
            m_listScroll = new GameObject("ItemScroll", typeof(RectTransform)).AddComponent<Scrollbar>();
            m_listScroll.transform.SetParent(m_rootPanel.transform, false);
            list.content = m_listRoot; list.horizontal = false; list.verticalScrollbar = m_listScroll;
            var sellHolder = new GameObject("SellButton", typeof(RectTransform));
            sellHolder.AddComponent<Image>();
            sellHolder.transform.SetParent(m_rootPanel.transform, false);
            m_sellButton = new GameObject("Button", typeof(RectTransform), typeof(Image)).AddComponent<Button>();
            m_sellButton.targetGraphic = m_sellButton.GetComponent<Image>();
            m_sellButton.transform.SetParent(sellHolder.transform, false);
            m_buyButton = new GameObject("BuyButton", typeof(RectTransform), typeof(Image)).AddComponent<Button>();
            m_buyButton.targetGraphic = m_buyButton.GetComponent<Image>();
            m_buyButton.transform.SetParent(m_rootPanel.transform, false);
            m_coinText = new GameObject("Coins", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            m_coinText.transform.SetParent(m_rootPanel.transform, false);
            m_listElement = new GameObject("ElementPrefab", typeof(RectTransform));
            foreach (var part in new[] { "icon", "name", "price" })
            {
                var child = new GameObject(part, typeof(RectTransform)); child.transform.SetParent(m_listElement.transform, false);
                if (part == "icon") child.AddComponent<Image>(); else child.AddComponent<TextMeshProUGUI>();
            }
            m_listElement.AddComponent<Button>();
            // The game's item tooltip prefab: its first child "Bkg" (400 wide) holds the "Topic" and "Text" labels.
            var tooltip = new GameObject("ItemTooltip", typeof(RectTransform));
            var bkg = new GameObject("Bkg", typeof(RectTransform), typeof(Image)); bkg.transform.SetParent(tooltip.transform, false);
            ((RectTransform)bkg.transform).sizeDelta = new Vector2(400f, 100f);
            foreach (var part in new[] { "Topic", "Text" })
            {
                var label = new GameObject(part, typeof(RectTransform)); label.transform.SetParent(bkg.transform, false);
                ((RectTransform)label.transform).sizeDelta = new Vector2(372f, 40f);
                label.AddComponent<TextMeshProUGUI>().fontSize = 16f;
            }
            m_listElement.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
        }
        m_rootPanel.SetActive(false);
        m_itemlistBaseSize = m_listRoot.rect.height;
        m_buyButton.onClick.AddListener(OnBuyItem);
        m_sellButton.onClick.AddListener(OnSellItem);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_rootPanel.activeSelf;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Trader trader)
    {
        if (m_trader == trader && IsVisible()) return;
        m_trader = trader;
        m_rootPanel.SetActive(true);
        FillList();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() { m_trader = null; m_rootPanel.SetActive(false); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!m_rootPanel.activeSelf) return;
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || m_trader == null || Vector3.Distance(m_trader.transform.position, player.transform.position) > m_hideDistance) { Hide(); return; }
        m_buyButton.interactable = CanAfford(m_selectedItem);
        UpdateSellButton();
        m_coinText.text = GetPlayerCoins().ToString();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillList()
    {
        int coins = GetPlayerCoins();
        int selected = GetSelectedItemIndex();
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        foreach (var row in m_itemList) Destroy(row);
        m_itemList.Clear();
        m_listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_itemlistBaseSize, items.Count * m_itemSpacing));
        for (int i = 0; i < items.Count; i++)
        {
            var tradeItem = items[i];
            var row = Instantiate(m_listElement, m_listRoot);
            row.SetActive(true);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, i * -m_itemSpacing);
            bool affordable = tradeItem.m_price <= coins;
            row.transform.Find("icon").GetComponent<Image>().sprite = tradeItem.m_prefab.m_itemData.GetIcon();
            var name = Localization.instance.Localize(tradeItem.m_prefab.m_itemData.m_shared.m_name);
            if (tradeItem.m_stack > 1) name += " x" + tradeItem.m_stack;
            row.transform.Find("name").GetComponent<TMP_Text>().text = name;
            var tooltip = row.GetComponent<UITooltip>();
            tooltip.m_topic = tradeItem.m_prefab.m_itemData.m_shared.m_name;
            tooltip.m_text = ItemDrop.ItemData.GetTooltip(tradeItem.m_prefab.m_itemData, tradeItem.m_prefab.m_itemData.m_quality, false, 0, tradeItem.m_stack);
            row.transform.Find("price").GetComponent<TMP_Text>().text = tradeItem.m_price.ToString();
            if (!affordable) row.transform.Find("price").GetComponent<TMP_Text>().color = Color.grey;
            row.GetComponent<Button>().onClick.AddListener(() => OnSelectedItem(row));
            m_itemList.Add(row);
        }
        if (selected < 0) selected = 0;
        SelectItem(selected, false);
    }
    private void OnSelectedItem(GameObject button) => SelectItem(m_itemList.IndexOf(button), false);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectItem(int index, bool center)
    {
        if (m_itemList.Count == 0) index = -1;
        for (int i = 0; i < m_itemList.Count; i++) { var sel = m_itemList[i].transform.Find("selected"); if (sel != null) sel.gameObject.SetActive(i == index); }
        m_selectedItem = index >= 0 ? m_trader.GetAvailableItems()[index] : null;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetSelectedItemIndex()
    {
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        for (int i = 0; i < items.Count; i++) if (m_selectedItem != null && items[i].m_prefab == m_selectedItem.m_prefab && items[i].m_stack == m_selectedItem.m_stack) return i;
        return -1;
    }
    private bool CanAfford(Trader.TradeItem item) => item != null && item.m_price <= GetPlayerCoins();
    public int GetPlayerCoins() => Player.m_localPlayer == null || m_coinPrefab == null ? 0 : Player.m_localPlayer.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBuyItem() => BuyItem();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuyItem()
    {
        var player = Player.m_localPlayer;
        if (m_selectedItem == null || !CanAfford(m_selectedItem) || player == null) return;
        var bought = player.GetInventory().AddItem(m_selectedItem.m_prefab.name, m_selectedItem.m_stack, m_selectedItem.m_prefab.m_itemData.m_quality, m_selectedItem.m_prefab.m_itemData.m_variant, 0L, "");
        if (bought != null) player.GetInventory().RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, m_selectedItem.m_price);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSellItem() => SellItem();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellItem()
    {
        var player = Player.m_localPlayer;
        var item = GetSellableItem();
        if (item == null || player == null) return;
        int value = item.m_shared.m_value * item.m_stack;
        player.GetInventory().RemoveItem(item);
        player.GetInventory().AddItem(m_coinPrefab.gameObject.name, value, m_coinPrefab.m_itemData.m_quality, m_coinPrefab.m_itemData.m_variant, 0L, "");
        UpdateSellButton();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSellButton() => m_sellButton.interactable = GetSellableItem() != null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetSellableItem()
    {
        var player = Player.m_localPlayer;
        if (player == null) return null;
        var sellable = player.GetInventory().GetAllItems().Where(i => i.m_shared.m_value > 0 && !i.m_equipped && (m_coinPrefab == null || i.m_shared.m_name != m_coinPrefab.m_itemData.m_shared.m_name)).ToList();
        return sellable.OrderBy(i => i.m_shared.m_value * i.m_stack).FirstOrDefault();
    }
}

/// <summary>The crafting panel: lists the available recipes (and upgrades of carried items); crafting the selected one happens at once.</summary>
public class InventoryGui : MonoBehaviour
{
    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, GameObject element, bool canCraft) { Recipe = recipe; ItemData = data; InterfaceElement = element; CanCraft = canCraft; }
        public Recipe Recipe { get; } public ItemDrop.ItemData ItemData { get; } public GameObject InterfaceElement { get; } public bool CanCraft { get; }
    }
    public static InventoryGui instance;
    public GameObject m_inventoryRoot;
    public RectTransform m_recipeListRoot;
    public GameObject m_recipeElementPrefab;
    public TMP_Text m_itemCraftType;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public Container m_currentContainer;
    public readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private RecipeDataPair m_selectedRecipe;
    public void Awake()
    {
        instance = this;
        if (m_inventoryRoot == null)
        {
            m_inventoryRoot = new GameObject("Inventory", typeof(RectTransform)); m_inventoryRoot.transform.SetParent(transform, false);
            m_recipeListRoot = (RectTransform)new GameObject("RecipeList", typeof(RectTransform)).transform; m_recipeListRoot.SetParent(m_inventoryRoot.transform, false);
            m_itemCraftType = new GameObject("CraftType", typeof(RectTransform)).AddComponent<TextMeshProUGUI>(); m_itemCraftType.transform.SetParent(m_inventoryRoot.transform, false);
            m_recipeElementPrefab = new GameObject("RecipeElement", typeof(RectTransform), typeof(Button));
            new GameObject("name", typeof(RectTransform)).AddComponent<TextMeshProUGUI>().transform.SetParent(m_recipeElementPrefab.transform, false);
        }
        m_inventoryRoot.SetActive(false);
    }
    public void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.activeSelf;
    public void Show(Container container, int activeGroup = 1) { m_currentContainer = container; m_inventoryRoot.SetActive(true); UpdateCraftingPanel(); }
    public void Hide() { m_currentContainer = null; m_inventoryRoot.SetActive(false); }
    public void Update() { if (IsVisible() && Player.m_localPlayer != null) UpdateRecipe(Player.m_localPlayer, Time.deltaTime); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel(bool focusView = false)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        foreach (var row in m_availableRecipes) Destroy(row.InterfaceElement);
        m_availableRecipes.Clear();
        var recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        foreach (var recipe in recipes)
        {
            if (!recipe.m_noCraftOnlyUpgrade) AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1));
            // An upgrader resource (an idol) upgrades an item past its maximum quality.
            bool upgrader = recipe.m_resources.Any(r => r.m_upgraderResource);
            foreach (var item in player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && (upgrader || i.m_quality < i.m_shared.m_maxQuality)).ToList())
                AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1));
        }
        int selected = m_availableRecipes.FindIndex(r => r.Recipe == m_selectedRecipe.Recipe && r.ItemData == m_selectedRecipe.ItemData);
        SetRecipe(selected < 0 ? 0 : selected, false);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        var element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
        element.SetActive(true);
        var name = element.transform.Find("name").GetComponent<TMP_Text>();
        name.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) + (recipe.m_amount > 1 ? " x" + recipe.m_amount : "");
        name.color = canCraft ? Color.white : Color.gray;
        element.GetComponent<Button>().onClick.AddListener(() => SetRecipe(m_availableRecipes.FindIndex(r => r.InterfaceElement == element), true));
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, element, canCraft));
    }
    public void SetRecipe(int index, bool center) { m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default; UpdateRecipe(Player.m_localPlayer, 0f); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt) => m_itemCraftType.text = m_selectedRecipe.Recipe == null ? "" : Localization.instance.Localize(m_selectedRecipe.ItemData != null ? "$inventory_upgrade" : "$inventory_new");
    public void OnCraftPressed()
    {
        if (m_selectedRecipe.Recipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe; m_craftUpgradeItem = m_selectedRecipe.ItemData;
        DoCrafting(Player.m_localPlayer);
        m_craftRecipe = null; m_craftUpgradeItem = null;
    }
    /// <summary>Crafts or upgrades with the recipe's resources; an upgrader resource rolls its m_upgradeChance, and a failed roll may break the item (m_breakChance).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || player == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (m_craftUpgradeItem != null && !player.GetInventory().ContainsItem(m_craftUpgradeItem) || !player.HaveRequirements(m_craftRecipe, false, quality)) return;
        player.ConsumeResources(m_craftRecipe.m_resources, quality);
        var upgrader = m_craftRecipe.m_resources.FirstOrDefault(r => r.m_upgraderResource)?.m_resItem;
        if (m_craftUpgradeItem != null && upgrader != null)
        {
            string result;
            if (UnityEngine.Random.value <= upgrader.m_itemData.m_shared.m_upgradeChance) { m_craftUpgradeItem.m_quality = quality; result = "$msg_upgrader_success"; }
            else if (UnityEngine.Random.value <= upgrader.m_itemData.m_shared.m_breakChance) { player.GetInventory().RemoveItem(m_craftUpgradeItem); result = "$msg_upgrader_broke"; }
            else result = "$msg_upgrader_failed";
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(result, m_craftUpgradeItem.m_shared.m_name, quality.ToString()));
        }
        else if (m_craftUpgradeItem != null) m_craftUpgradeItem.m_quality = quality;
        else player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, quality, 0, player.GetPlayerID(), player.GetPlayerName());
        UpdateCraftingPanel(false);
    }
}

public class GuiBar : MonoBehaviour { public float m_value = 1f; public void SetValue(float value) => m_value = Mathf.Clamp01(value); }

/// <summary>The HUD: a health bar (hudroot/HealthBar/fast) that follows the local player's health each frame.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public GuiBar m_healthBarFast;
    public void Awake()
    {
        instance = this;
        if (m_rootObject != null) return;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform)); m_rootObject.transform.SetParent(transform, false);
        var health = new GameObject("HealthBar", typeof(RectTransform)); health.transform.SetParent(m_rootObject.transform, false);
        m_healthBarFast = new GameObject("fast", typeof(RectTransform)).AddComponent<GuiBar>(); m_healthBarFast.transform.SetParent(health.transform, false);
    }
    public void OnDestroy() { if (instance == this) instance = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { if (Player.m_localPlayer != null) m_healthBarFast.SetValue(Player.m_localPlayer.GetHealthPercentage()); }
}

public class ButtonSfx : MonoBehaviour { public GameObject m_sfxPrefab, m_sfxPrefabVibrationOnly, m_selectSfxPrefab, m_selectSfxPrefabVibrationOnly, m_enterSfxPrefab, m_enterSfxPrefabVibrationOnly; }

/// <summary>
/// CenterOnItem does nothing in this stub, so no list scrolls to the selected row, while the game's
/// component scrolls the item into view.
/// </summary>
public class ScrollRectEnsureVisible : MonoBehaviour { public void CenterOnItem(RectTransform item) { } }

public class UITooltip : MonoBehaviour
{
    public static UITooltip m_current;
    public static GameObject m_tooltip;
    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    public string m_text = "";
    public string m_topic = "";
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default) { m_topic = topic; m_text = text; m_anchor = anchor; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoverStart(GameObject go)
    {
        if (m_current != null && m_current != this) HideTooltip();
        m_current = this;
        if (m_tooltip == null && m_tooltipPrefab != null) m_tooltip = Instantiate(m_tooltipPrefab, transform.GetComponentInParent<Canvas>()?.transform ?? transform);
        UpdateTextElements();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (m_current == this && m_tooltip != null) UpdateTextElements();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HideTooltip()
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = null; m_current = null;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTextElements()
    {
        if (m_tooltip == null) return;
        var topic = Utils.FindChild(m_tooltip.transform, "Topic"); if (topic != null) topic.GetComponent<TMP_Text>().text = Localization.instance.Localize(m_topic);
        var text = Utils.FindChild(m_tooltip.transform, "Text"); if (text != null) text.GetComponent<TMP_Text>().text = Localization.instance.Localize(m_text);
    }
}

public class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";
    public static Localization instance => m_instance ?? (m_instance = new Localization());
    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;
    public void AddWord(string key, string value) => m_translations[key] = value;
    public bool TryTranslate(string word, out string translated) => m_translations.TryGetValue(word.TrimStart('$'), out translated);
    public string Translate(string word) => TryTranslate(word, out var t) ? t : "[" + word + "]";
    public string Localize(string text) => Localize(text, new string[0]);
    /// <summary>Replaces each $token with its translation (unknown tokens as [token]), then $1, $2 ... with the words.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Localize(string text, params string[] words)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var result = System.Text.RegularExpressions.Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => TryTranslate(m.Groups[1].Value, out var t) ? t : "[" + m.Groups[1].Value + "]");
        for (int i = 0; i < words.Length; i++) result = result.Replace("[" + (i + 1) + "]", words[i]).Replace("$" + (i + 1), words[i]);
        return result;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetupLanguage(string language) => instance.SetLanguage(language);
}

public static class Utils
{
    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (Transform child in aParent)
        {
            if (child.name == aName) return child;
            var found = FindChild(child, aName);
            if (found != null) return found;
        }
        return null;
    }
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name) { int i = name.IndexOf("(Clone)", StringComparison.Ordinal); return (i >= 0 ? name.Substring(0, i) : name).Trim(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ClampUIToScreen(RectTransform transform)
    {
        var corners = new Vector3[4]; transform.GetWorldCorners(corners);
        var shift = Vector3.zero;
        if (corners[2].x > Screen.width) shift.x -= corners[2].x - Screen.width;
        if (corners[0].x + shift.x < 0f) shift.x -= corners[0].x + shift.x;
        if (corners[2].y > Screen.height) shift.y -= corners[2].y - Screen.height;
        if (corners[0].y + shift.y < 0f) shift.y -= corners[0].y + shift.y;
        transform.position += shift;
    }
    public static float DistanceXZ(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }
    public static float LerpStep(float l, float h, float v) => Mathf.Clamp01((v - l) / (h - l));
}

/// <summary>Named buttons on keys; the game's own "Use" (interact) is on E.</summary>
public class ZInput
{
    public static ZInput instance = new ZInput();
    private static readonly Dictionary<string, KeyCode> buttons = new Dictionary<string, KeyCode> { ["Use"] = KeyCode.E, ["JoyTabLeft"] = KeyCode.JoystickButton4, ["JoyTabRight"] = KeyCode.JoystickButton5 };
    public static Vector2 pointerPosition => Input.mousePosition;
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
    /// <summary>
    /// repeatDelay and repeatInterval are ignored in this stub, so a held button never repeats as
    /// it does in the game's input handling.
    /// </summary>
    public void AddButton(string name, KeyCode key, float repeatDelay = 0f, float repeatInterval = 0f) => buttons[name] = key;
    public static bool GetButtonDown(string name) => buttons.TryGetValue(name, out var k) && Input.GetKeyDown(k);
    public static bool GetButton(string name) => buttons.TryGetValue(name, out var k) && Input.GetKey(k);
    public static bool GetButtonUp(string name) => buttons.TryGetValue(name, out var k) && Input.GetKeyUp(k);
    /// <summary>
    /// In this stub this is always false, so gamepad-only paths never run, while the game reports
    /// whether a controller is in use.
    /// </summary>
    public static bool IsGamepadActive() => false;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public float m_groundHeight;
    public void Awake() { instance = this; }
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);
    public List<string> GetGlobalKeys() => m_globalKeys.ToList();
    /// <summary>
    /// Both overloads return the one configured m_groundHeight for any position, and the out form
    /// always succeeds, while the game samples the terrain at that point.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => m_groundHeight;
    public bool GetGroundHeight(Vector3 p, out float height) { height = m_groundHeight; return true; }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate object ConsoleOptionsFetcher();
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> m_chatBuffer = new List<string>();
    public class ConsoleEventArgs
    {
        public string[] Args; public string FullLine; public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context) { FullLine = line; Args = line.Split(' '); Context = context; }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }
    public class ConsoleCommand
    {
        public string Command, Description; public bool IsCheat, IsNetwork, OnlyServer; private readonly ConsoleEvent action;
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        { Command = command; Description = description; this.action = action; IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer; commands[command.ToLowerInvariant()] = this; }
        public void RunAction(ConsoleEventArgs args) => action(args);
    }
    /// <summary>Runs a console line as the game's console does: the first word picks the command.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        // silentFail and skipAllowedCheck are ignored and IsCheat is never checked, so any
        // registered command runs and an unknown one does nothing silently, while the game refuses
        // cheat commands when cheats are off and reports unknown commands.
        var name = text.Split(' ')[0].ToLowerInvariant();
        if (commands.TryGetValue(name, out var cmd)) cmd.RunAction(new ConsoleEventArgs(text, this));
    }
    public void AddString(string text) { m_chatBuffer.Add(text); Debug.Log(text); }
}

public class Console : Terminal { public static Console instance; public void Awake() { instance = this; } public void Print(string text) => AddString(text); }
