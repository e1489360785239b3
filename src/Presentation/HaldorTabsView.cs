/*
 * Builds a column of category tab buttons fastened beside the trader shop panel. Each tab clones
 * the native sell button and its framed holder, so it matches the game's look. Create checks that
 * the native frame exists, and then the constructor builds everything under one inactive root.
 * UpdateLayout then places the enabled tabs next to the shop and shifts them back inside the
 * screen margins. Clicks and Cycle both route selection through HaldorTabsController, and Select
 * repaints the highlight. Dispose destroys the root, which takes with it every tab and any
 * fallback tooltip built beneath it.
 */
using HaldorExpansion.Configuration;
using HaldorExpansion.Trading;
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HaldorExpansion.Presentation
{
    internal sealed class HaldorTabsView : IDisposable
    {
        /// <summary>
        /// One slot per enum value; every per-category array below is indexed by the category's
        /// integer value.
        /// </summary>
        private static readonly int CategoryCount = Enum.GetValues(typeof(ShopCategory)).Length;
        /// <summary>
        /// Private field read by reflection; if it isn't found this is null and Create refuses to
        /// build the view.
        /// </summary>
        private static readonly FieldInfo SellButtonField = AccessTools.Field(typeof(StoreGui), "m_sellButton");
        private GameObject tooltipPrefab;
        /// <summary>
        /// Minimum gap, in screen pixels, kept between the tab block and each screen edge.
        /// </summary>
        private const float ScreenMargin = 5f;
        private readonly RectTransform panel;
        private readonly Canvas canvas;
        private readonly RectTransform rootRect;
        private readonly RectTransform[] holderRects = new RectTransform[CategoryCount];
        private readonly RectTransform[] buttonRects = new RectTransform[CategoryCount];
        private readonly Button[] buttons = new Button[CategoryCount];
        private readonly Image[] icons = new Image[CategoryCount];
        private readonly ColorBlock nativeColors;
        private readonly RectTransform nativeHolderRect;
        private readonly RectTransform nativeSellRect;
        private readonly GameObject root;
        /// <summary>
        /// Reused buffer for GetWorldCorners in UpdateLayout, which fills it bottom-left, top-left,
        /// top-right, bottom-right.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        private ShopCategory selectedCategory;
        internal StoreGui Gui { get; }
        /// <summary>
        /// Checks that the panel and a RectTransform sell button exist before any object is
        /// created, and throws InvalidOperationException otherwise.
        /// </summary>
        internal static HaldorTabsView Create(StoreGui gui)
        {
            var panel = gui.m_rootPanel.transform as RectTransform;
            var sell = SellButtonField != null ? SellButtonField.GetValue(gui) as Button : null;
            if (panel == null || sell == null || !(sell.transform is RectTransform))
            {
                throw new InvalidOperationException(
                    "Shop root panel or native sell-button frame is missing.");
            }

            return new HaldorTabsView(gui, panel, sell);
        }

        private HaldorTabsView(StoreGui gui, RectTransform panel, Button sell)
        {
            Gui = gui;
            this.panel = panel;
            canvas = panel.GetComponentInParent<Canvas>();
            nativeColors = sell.colors;
            nativeSellRect = (RectTransform)sell.transform;
            // Runs before the root exists, so a bad hierarchy throws without leaving any created
            // objects behind.
            nativeHolderRect = FindNativeHolder(nativeSellRect, panel);
            root = new GameObject("valrator_he_haldor_tabs", typeof(RectTransform));
            // Kept inactive while the children are built so nothing renders half-made; it is
            // activated only after all holders exist.
            root.SetActive(false);
            rootRect = (RectTransform)root.transform;
            try
            {
                rootRect.SetParent(panel, false);
                // The first sibling is drawn first, so the tabs render underneath the panel's own
                // contents where they overlap.
                rootRect.SetAsFirstSibling();
                // A zero-size root pinned to the panel's top-left corner; the holder offsets set
                // in UpdateLayout are measured from here.
                rootRect.anchorMin = rootRect.anchorMax = new Vector2(0f, 1f);
                rootRect.pivot = new Vector2(0f, 1f);
                rootRect.anchoredPosition = Vector2.zero;
                rootRect.sizeDelta = Vector2.zero;
                // Resolved before the holders are built because CreateButton hands this prefab to
                // each tooltip.
                tooltipPrefab = ResolveTooltipPrefab(sell);
                for (var i = 0; i < buttons.Length; i++) CreateHolder(i, sell);
                root.SetActive(true);
                UpdateLayout();
            }
            catch
            {
                // The root already exists at this point, so a failure partway through destroys the
                // partial tabs before rethrowing.
                Dispose();
                throw;
            }
        }

        private static RectTransform FindNativeHolder(
            RectTransform sellRect, RectTransform shopPanel)
        {
            // The sell button's direct parent must be its own framed holder, not the shop panel,
            // because its Image is cloned for every tab.
            if (!(sellRect.parent is RectTransform holder) || holder == shopPanel ||
                holder.GetComponent<Image>() == null)
            {
                throw new InvalidOperationException("Native SellPanel Image not found.");
            }

            // Inactive buttons count too; any extra button means this isn't the plain one-button
            // frame that the layout copies.
            Button[] sellButtons = holder.GetComponentsInChildren<Button>(true);
            if (sellButtons.Length != 1 || sellButtons[0].transform != sellRect)
            {
                throw new InvalidOperationException("Unexpected native SellPanel button hierarchy.");
            }

            return holder;
        }

        private void CreateHolder(int index, Button nativeSell)
        {
            var holder = new GameObject("Holder_" + index,
                typeof(RectTransform), typeof(Image));
            holder.SetActive(false);
            var holderRect = (RectTransform)holder.transform;
            holderRect.SetParent(rootRect, false);
            // Top-left anchor and pivot, so the anchoredPosition set in UpdateLayout is the
            // holder's top-left offset from the root.
            holderRect.anchorMin = holderRect.anchorMax = new Vector2(0f, 1f);
            holderRect.pivot = new Vector2(0f, 1f);
            holderRects[index] = holderRect;
            CopyImage(nativeHolderRect.GetComponent<Image>(),
                holder.GetComponent<Image>());
            CreateButton(index, nativeSell, holderRect);
            holder.SetActive(true);
        }

        private void CreateButton(int index, Button nativeSell, RectTransform parent)
        {
            // The index is cast straight to a category, so the enum's values must run from zero
            // without gaps for each button to map to exactly one category.
            var category = (ShopCategory)index;
            var go = new GameObject(category.ToString(),
                typeof(RectTransform), typeof(Image), typeof(Button));
            go.SetActive(false);
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            buttonRects[index] = rect;
            var image = go.GetComponent<Image>();
            CopyImage(nativeSell.GetComponent<Image>(), image);
            // CopyImage always clears raycastTarget, so it is turned back on here for the button
            // to receive clicks.
            image.raycastTarget = true;
            var icon = CategoryIcon(category);
            if (icon != null)
            {
                var iconGo = new GameObject("CategoryIcon",
                    typeof(RectTransform), typeof(Image));
                var iconRect = (RectTransform)iconGo.transform;
                iconRect.SetParent(rect, false);
                iconRect.anchorMin = iconRect.anchorMax = new Vector2(0.5f, 0.5f);
                iconRect.pivot = new Vector2(0.5f, 0.5f);
                iconRect.anchoredPosition = Vector2.zero;
                // The icon is 60% of the sell button's shorter side; for example, a 40 by 30
                // button gives an 18 by 18 icon.
                var iconSize = Mathf.Min(nativeSellRect.rect.width,
                    nativeSellRect.rect.height) * 0.6f;
                iconRect.sizeDelta = new Vector2(iconSize, iconSize);
                icons[index] = iconGo.GetComponent<Image>();
                icons[index].sprite = icon;
                icons[index].preserveAspect = true;
                // Clicks pass through the icon to the button image underneath.
                icons[index].raycastTarget = false;
            }
            var button = go.GetComponent<Button>();
            buttons[index] = button;
            button.targetGraphic = image;
            button.colors = nativeColors;
            button.transition = Selectable.Transition.ColorTint;
            // Navigation is disabled for the tabs, which leaves Cycle as the keyboard route
            // between categories.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            // The lambda captures this call's category, so each button selects its own category
            // through the controller.
            button.onClick.AddListener(() => HaldorTabsController.Select(category));
            // Copies the click and hover sounds from the sell button, or from the buy button when
            // the sell button has none; with neither, the tab stays silent.
            var buttonSfx = nativeSell.GetComponent<ButtonSfx>() ??
                Gui.m_buyButton.GetComponent<ButtonSfx>();
            if (buttonSfx != null)
            {
                var sfx = go.AddComponent<ButtonSfx>();
                sfx.m_sfxPrefab = buttonSfx.m_sfxPrefab;
                sfx.m_sfxPrefabVibrationOnly = buttonSfx.m_sfxPrefabVibrationOnly;
                sfx.m_selectSfxPrefab = buttonSfx.m_selectSfxPrefab;
                sfx.m_selectSfxPrefabVibrationOnly = buttonSfx.m_selectSfxPrefabVibrationOnly;
                sfx.m_enterSfxPrefab = buttonSfx.m_enterSfxPrefab;
                sfx.m_enterSfxPrefabVibrationOnly = buttonSfx.m_enterSfxPrefabVibrationOnly;
            }

            var tooltip = go.AddComponent<UITooltip>();
            tooltip.m_tooltipPrefab = tooltipPrefab;
            tooltip.m_topic = "";
            tooltip.m_text = UiTextIds.ShopCategoryKey(category);
            go.SetActive(true);
        }

        /// <summary>
        /// Builds a label that fills its parent minus a 4 by 2 unit inset. It borrows font,
        /// material and size from source when one is given, and otherwise uses size 18. Auto-sizing
        /// can shrink the text down to 10 so it fits.
        /// </summary>
        private static TMP_Text CreateText(
            Transform parent, TMP_Text source, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            var text = go.AddComponent<TextMeshProUGUI>();
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(4f, 2f);
            rect.offsetMax = new Vector2(-4f, -2f);
            if (source != null)
            {
                text.font = source.font;
                text.fontSharedMaterial = source.fontSharedMaterial;
                text.fontSize = source.fontSize;
            }
            else
            {
                text.fontSize = 18f;
            }
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.Center;
            text.enableAutoSizing = true;
            text.fontSizeMin = 10f;
            text.fontSizeMax = source != null ? source.fontSize : 18f;
            text.raycastTarget = false;
            go.SetActive(true);
            return text;
        }

        /// <summary>
        /// Prefers a tooltip prefab already used somewhere in the shop GUI, then one on the item
        /// list element template, and builds a fallback only when neither exists.
        /// </summary>
        private GameObject ResolveTooltipPrefab(Button nativeSell)
        {
            foreach (var tooltip in Gui.GetComponentsInChildren<UITooltip>(true))
            {
                if (tooltip.m_tooltipPrefab != null) return tooltip.m_tooltipPrefab;
            }
            if (Gui.m_listElement != null)
            {
                foreach (var tooltip in Gui.m_listElement.GetComponentsInChildren<UITooltip>(true))
                {
                    if (tooltip.m_tooltipPrefab != null) return tooltip.m_tooltipPrefab;
                }
            }
            // The fallback stays inactive and lives under the root, so it is never shown itself
            // and Dispose destroys it along with the tabs.
            var prefab = new GameObject("CategoryTooltip", typeof(RectTransform));
            prefab.SetActive(false);
            prefab.transform.SetParent(rootRect, false);
            var background = new GameObject("Popup", typeof(RectTransform), typeof(Image));
            var background_rect = (RectTransform)background.transform;
            background_rect.SetParent(prefab.transform, false);
            // A 240 by 48 background pivoted at its top-left and framed like the native holder.
            background_rect.pivot = new Vector2(0f, 1f);
            background_rect.sizeDelta = new Vector2(240f, 48f);
            CopyImage(nativeHolderRect.GetComponent<Image>(),
                background.GetComponent<Image>());
            // The font comes from the list element's name label if present, else from any text
            // inside the sell button, else from CreateText's defaults.
            var nameLabel = Gui.m_listElement != null ? Gui.m_listElement.transform.Find("name") : null;
            var textSource = (nameLabel != null ? nameLabel.GetComponent<TMP_Text>() : null) ??
                nativeSell.GetComponentInChildren<TMP_Text>(true);
            CreateText(background_rect, textSource, "Text");
            return prefab;
        }

        /// <summary>
        /// Copies an Image's visual settings but always turns raycasting off; callers that need
        /// clicks turn it back on.
        /// </summary>
        private static void CopyImage(Image source, Image target)
        {
            target.sprite = source.sprite;
            target.type = source.type;
            target.color = source.color;
            target.material = source.material;
            target.preserveAspect = source.preserveAspect;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            target.fillCenter = source.fillCenter;
            target.fillMethod = source.fillMethod;
            target.fillOrigin = source.fillOrigin;
            target.fillAmount = source.fillAmount;
            target.fillClockwise = source.fillClockwise;
            target.useSpriteMesh = source.useSpriteMesh;
            target.raycastTarget = false;
        }

        /// <summary>
        /// Equipment always uses the embedded icon. The other named categories first try the first
        /// icon of a game item prefab and fall back to an embedded file.
        /// </summary>
        private static Sprite CategoryIcon(ShopCategory category)
        {
            string prefab = null;
            switch (category)
            {
                case ShopCategory.Equipment:
                    return EmbeddedIconLoader.LoadUiIcon("brisingamen.png");
                case ShopCategory.Wood:
                    prefab = "Wood"; break;
                case ShopCategory.Metals:
                    prefab = "CopperOre"; break;
                case ShopCategory.Resources:
                    prefab = "Sap"; break;
                case ShopCategory.Other:
                    prefab = "Ruby"; break;
            }
            // ObjectDB may not exist yet, or the item may have no icon; in both cases the code
            // drops to the embedded file below.
            if (prefab != null && ObjectDB.instance != null)
            {
                var item = ObjectDB.instance.GetItemPrefab(prefab)?
                    .GetComponent<ItemDrop>();
                var icons = item?.m_itemData?.m_shared?.m_icons;
                if (icons != null && icons.Length > 0 && icons[0] != null) return icons[0];
            }
            // Wood and Metals share the resources image, and the rest use their lowercased name;
            // for example, Other loads shop_other.png.
            var name = category == ShopCategory.Wood || category == ShopCategory.Metals
                ? "resources" : category.ToString().ToLowerInvariant();
            return EmbeddedIconLoader.LoadUiIcon("shop_" + name + ".png");
        }

        /// <summary>
        /// Places the enabled holders in stacks of up to cellsPerColumn cells running downward,
        /// with each further stack added to the left. The block starts level with the native sell
        /// frame and is shifted to stay inside the screen margins. It can be called repeatedly,
        /// since unchanged rect values aren't rewritten.
        /// </summary>
        internal void UpdateLayout()
        {
            if (panel == null || rootRect == null || nativeHolderRect == null || nativeSellRect == null) return;
            // The native holder's bottom-left and top-right corners, converted into panel space,
            // give one cell's position and size.
            nativeHolderRect.GetWorldCorners(corners);
            var min = panel.InverseTransformPoint(corners[0]);
            var max = panel.InverseTransformPoint(corners[2]);
            var left = min.x;
            var top = max.y;
            var bottom = min.y;
            var width = max.x - left;
            var height = top - bottom;
            // The frame has no real size yet, for example before the first layout pass, so the
            // tabs are left where they are.
            if (width <= 1f || height <= 1f) return;
            // frameOverhang is how far the native frame hangs below the panel, and the strip's top
            // is raised by the same amount above the panel's top edge. For example, with panel
            // yMin at -300 and the frame bottom at -340, the strip starts 40 units above yMax.
            var frameOverhang = Mathf.Max(0f, panel.rect.yMin - bottom);
            var stripTop = panel.rect.yMax + frameOverhang;
            var enabled = 0;
            // Hidden categories are deactivated here and skipped below, so enabled counts only
            // visible tabs.
            for (var i = 0; i < holderRects.Length; i++)
            {
                var active = TradingUiConfiguration.IsCategoryEnabled((ShopCategory)i);
                holderRects[i].gameObject.SetActive(active);
                if (active) enabled++;
            }

            // Overlay canvases map to the screen without a camera; the other render modes need the
            // canvas camera for the screen conversion.
            var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            // Screen-space top-left and bottom-right of the first cell, measured in pixels so the
            // block can be fitted against the Screen size.
            var screenTop = RectTransformUtility.WorldToScreenPoint(camera, panel.TransformPoint(new Vector3(left, stripTop, 0f)));
            var screenBottom = RectTransformUtility.WorldToScreenPoint(camera, panel.TransformPoint(new Vector3(left + width, stripTop - height, 0f)));
            var cellHeight = Mathf.Max(1f, Mathf.Abs(screenTop.y - screenBottom.y));
            var cellWidth = Mathf.Max(1f, Mathf.Abs(screenBottom.x - screenTop.x));
            // cellsPerColumn is how many cells stack vertically before a new stack starts to the
            // left. For example, with 5 tabs enabled on a 1080 px screen, 100 px cells fit 10, so
            // cellsPerColumn is 5 and columnCount is 1. With 250 px cells only 4 fit, so
            // cellsPerColumn is 4 and columnCount is (5+3)/4 = 2.
            var cellsPerColumn = Mathf.Max(1, Mathf.Min(enabled,
                Mathf.FloorToInt((Screen.height - (2f * ScreenMargin)) / cellHeight)));
            var columnCount = (enabled + cellsPerColumn - 1) / cellsPerColumn;
            // This is the screen y of the block's lower edge; if it falls below the margin, the
            // block moves up by the shortfall. It is then pulled back down so its top stays under
            // the upper margin, and that limit wins when both can't hold. For example, with the
            // top at 400 px and 5 cells of 100 px, the lower edge is -100, so the block moves up
            // 105.
            var blockBottomY = screenTop.y - (cellsPerColumn * cellHeight);
            var upwardAdjust = Mathf.Max(0f, ScreenMargin - blockBottomY);
            upwardAdjust -= Mathf.Max(0f, screenTop.y + upwardAdjust -
                (Screen.height - ScreenMargin));
            // The same clamp applied horizontally: the leftmost stack must clear the left margin,
            // and the first stack's right edge must stay within the right margin, which takes
            // precedence.
            var blockLeftX = screenTop.x - ((columnCount - 1) * cellWidth);
            var rightAdjust = Mathf.Max(0f, ScreenMargin - blockLeftX);
            rightAdjust -= Mathf.Max(0f, screenTop.x + cellWidth + rightAdjust -
                (Screen.width - ScreenMargin));
            // The pixel shifts are converted back to panel units with the cell's units-per-pixel
            // ratio; for example, a 105 px shift with 50-unit cells drawn 100 px tall moves the
            // block 52.5 units.
            top = stripTop + (upwardAdjust * height) / cellHeight;
            left += (rightAdjust * width) / cellWidth;
            if (!root.activeSelf) root.SetActive(true);
            var size = nativeHolderRect.rect.size;
            var buttonSize = nativeSellRect.rect.size;
            // Panel-local coordinates are measured from the panel's pivot, while the holders sit
            // under a root at the panel's top-left, so subtracting xMin and yMax rebases them.
            var origin = new Vector2(left - panel.rect.xMin, top - panel.rect.yMax);
            var position = nativeSellRect.anchoredPosition;
            var anchorMin = nativeSellRect.anchorMin;
            var anchorMax = nativeSellRect.anchorMax;
            var pivot = nativeSellRect.pivot;
            var visibleIndex = 0;
            for (var i = 0; i < holderRects.Length; i++)
            {
                if (!TradingUiConfiguration.IsCategoryEnabled((ShopCategory)i)) continue;
                var target = holderRects[i];
                // visibleIndex % cellsPerColumn steps down within a stack, and
                // visibleIndex / cellsPerColumn steps one width left for each extra stack, so the
                // first visible tab sits at the origin.
                var anchored = new Vector2(origin.x - ((visibleIndex / cellsPerColumn) * width),
                    origin.y - ((visibleIndex % cellsPerColumn) * height));
                visibleIndex++;
                // Values are written only when they change, so the rect isn't touched on every
                // call.
                if (target.anchoredPosition != anchored) target.anchoredPosition = anchored;
                if (target.sizeDelta != size) target.sizeDelta = size;
                var buttonRect = buttonRects[i];
                // Each tab button copies the native sell button's anchors, pivot, position and
                // size, so it sits in its holder the way the sell button sits in its frame.
                buttonRect.anchorMin = anchorMin;
                buttonRect.anchorMax = anchorMax;
                buttonRect.pivot = pivot;
                if (buttonRect.anchoredPosition != position) buttonRect.anchoredPosition = position;
                if (buttonRect.sizeDelta != buttonSize) buttonRect.sizeDelta = buttonSize;
            }
        }

        /// <summary>
        /// Walks from current in the given direction, wrapping around, and clicks the first enabled
        /// tab, so the selection follows the same path as a mouse click. Adding buttons.Length
        /// keeps the index nonnegative for steps of -1; from index 0 that yields the last index.
        /// After a full loop the walk reaches current again, and if no category is enabled nothing
        /// is clicked.
        /// </summary>
        internal void Cycle(ShopCategory current, int direction)
        {
            var index = (int)current;
            for (var i = 0; i < buttons.Length; i++)
            {
                index = (index + direction + buttons.Length) % buttons.Length;
                if (TradingUiConfiguration.IsCategoryEnabled((ShopCategory)index))
                {
                    buttons[index].onClick.Invoke();
                    return;
                }
            }
        }

        /// <summary>
        /// Every tab is reset to a copy of the native colors, and only the chosen one gets amber
        /// normal, highlighted and selected tints plus a light amber icon; the other icons go back
        /// to white. ColorBlock is a struct, so editing colors never changes nativeColors.
        /// </summary>
        internal void Select(ShopCategory category)
        {
            selectedCategory = category;
            for (var i = 0; i < buttons.Length; i++)
            {
                var selected = i == (int)selectedCategory;
                var colors = nativeColors;
                if (selected)
                {
                    colors.normalColor = new Color(1f, 0.77f, 0.31f, 1f);
                    colors.highlightedColor = new Color(1f, 0.88f, 0.50f, 1f);
                    colors.selectedColor = colors.normalColor;
                }
                buttons[i].colors = colors;
                var color = selected ? new Color(1f, 0.88f, 0.51f, 1f) : Color.white;
                if (icons[i] != null) icons[i].color = color;
            }
        }

        /// <summary>
        /// Deactivating hides the tabs at once, because Destroy only takes effect later in the
        /// frame. Destroying the root removes all holders, buttons and any fallback tooltip under
        /// it.
        /// </summary>
        public void Dispose()
        {
            if (root == null) return;
            root.SetActive(false);
            UnityEngine.Object.Destroy(root);
        }
    }
}
