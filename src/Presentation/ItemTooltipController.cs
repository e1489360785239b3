/*
 * Replaces the game's item tooltip panel with a scrollable copy when the native layout for one of
 * the listed items would exceed the screen limits. ItemTooltipController keeps at most one live
 * view in Current. Attach creates it through TryCreate, Refresh re-checks and rebuilds it, and
 * Tick keeps it in step each frame. Any failure, owner change or disabled setting disposes the
 * view. While alive, the view hides the native panel and draws its own panel with copied
 * background and texts, and Dispose restores the native panel's earlier active state. Layout,
 * scroll offset and the last-seen screen size and scale are cached between frames, so rebuilds
 * happen only when something changes.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace HaldorExpansion.Presentation
{
  /// <summary>
  /// Owns one replacement panel parented under the tooltip root; the native first child stays in
  /// place but inactive while this view is alive.
  /// </summary>
  internal sealed class LongItemTooltipView
  {
    private readonly GameObject tooltip;
    private readonly RectTransform ownerRect;
    /// <summary>
    /// Reused buffer for GetWorldCorners in Place; index 0 is the bottom-left corner and index 2
    /// the top-right, which Place uses for the owner's left, right and top edges.
    /// </summary>
    private readonly Vector3[] corners = new Vector3[4];
    private readonly RectTransform root;
    private readonly TMPro.TMP_Text originalBody;
    private readonly TMPro.TMP_Text originalTitle;
    private RectTransform panel;
    private TMPro.TMP_Text title;
    private TMPro.TMP_Text body;
    private TMPro.TMP_Text hint;
    private RectTransform viewport;
    private RectTransform thumb;
    private RectTransform track;
    /// <summary>
    /// Result of TooltipLayoutMath.Measure; a MaxScroll above zero is what turns on the hint, the
    /// track and input handling.
    /// </summary>
    private TooltipLayoutMath.Layout layout;
    private float width;
    private float scaleX;
    private float scaleY;
    /// <summary>
    /// Kept across refreshes: RefreshLayout calls Scroll(0), which passes this value through
    /// TooltipLayoutMath.Scroll against the new MaxScroll instead of resetting it.
    /// </summary>
    private float scrollOffset;
    private int screenWidth;
    private int screenHeight;
    /// <summary>
    /// Frame of the last wheel step, so Wheel acts at most once per frame even if it is called more
    /// than once.
    /// </summary>
    private int wheelFrame = -1;
    private bool originalActive;
    /// <summary>
    /// Texts copied at the last layout; Tick compares them with the native texts to detect content
    /// changes.
    /// </summary>
    private string lastBody;
    private string lastTitle;

    internal UITooltip Owner { get; private set; }
    internal RectTransform OriginalPanel { get; private set; }

    private LongItemTooltipView(UITooltip owner, GameObject tooltipRoot,
        RectTransform original, TMPro.TMP_Text sourceBody,
        TMPro.TMP_Text sourceTitle)
    {
      Owner = owner;
      tooltip = tooltipRoot;
      root = tooltipRoot.transform as RectTransform;
      ownerRect = owner.transform as RectTransform;
      OriginalPanel = original;
      originalBody = sourceBody;
      originalTitle = sourceTitle;
    }

    /// <summary>
    /// Returns null when the tooltip lacks the expected structure (a RectTransform first child with
    /// Text and Topic children holding TMP text), already contains a ScrollRect, or fits without
    /// replacement. If setup throws, any half-built panel is destroyed and the exception is
    /// rethrown to the caller's handler.
    /// </summary>
    internal static LongItemTooltipView TryCreate(UITooltip owner,
        GameObject tooltip)
    {
      if (owner == null || tooltip == null ||
          tooltip.transform.childCount == 0) return null;
      var original = tooltip.transform.GetChild(0) as RectTransform;
      if (original == null || !(tooltip.transform is RectTransform)) return null;
      if (owner.transform as RectTransform == null ||
          tooltip.GetComponentInChildren<UnityEngine.UI.ScrollRect>(true)
              != null)
        return null;
      var textTransform = Utils.FindChild(original, "Text");
      var titleTransform = Utils.FindChild(original, "Topic");
      var sourceBody =
          textTransform != null ? textTransform.GetComponent<TMPro.TMP_Text>()
          : null;
      var sourceTitle =
          titleTransform != null
              ? titleTransform.GetComponent<TMPro.TMP_Text>()
              : null;
      if (sourceBody == null || sourceTitle == null) return null;

      var view = new LongItemTooltipView(owner, tooltip, original, sourceBody,
          sourceTitle);
      if (!view.NeedsReplacement()) return null;
      try {
        view.Build();
        // Layout must exist before Place, which needs width and layout.Height.
        view.RefreshLayout();
        view.originalActive = original.gameObject.activeSelf;
        original.gameObject.SetActive(false);
        view.Place();
        return view;
      } catch {
        if (view.panel != null)
          Object.Destroy(view.panel.gameObject);
        throw;
      }
    }

    /// <summary>
    /// Temporarily activates the native panel and forces a layout rebuild so its rect reflects the
    /// current text, then measures it; the finally block puts back the previous active state even
    /// when measuring throws.
    /// </summary>
    private bool NeedsReplacement()
    {
      var active = OriginalPanel.gameObject.activeSelf;
      try {
        OriginalPanel.gameObject.SetActive(true);
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(
            OriginalPanel);
        return NativeLayoutOverflows();
      } finally {
        OriginalPanel.gameObject.SetActive(active);
      }
    }

    /// <summary>
    /// Reports overflow only for an unrotated root with usable scale; otherwise it returns false
    /// and the native tooltip is kept. Height is the larger of the panel rect and the measured
    /// title plus body plus fixed allowances, so text the layout has not expanded for still counts.
    /// Width overflows only when it exceeds the allowed width by more than half a unit.
    /// </summary>
    private bool NativeLayoutOverflows()
    {
      var scale = root.lossyScale;
      if (scale.x <= 0.001f || scale.y <= 0.001f ||
          Quaternion.Angle(root.rotation, Quaternion.identity) > 0.01f)
        return false;
      var nativeWidth = OriginalPanel.rect.width;
      if (nativeWidth <= 0) return false;
      var textWidth = originalBody.rectTransform.rect.width;
      // Falls back to the panel width less a fixed margin when the text rect has no width yet,
      // never below one.
      if (textWidth <= 0)
        textWidth = Mathf.Max(1, nativeWidth - 28);
      var bodyHeight = originalBody.GetPreferredValues(
          originalBody.text, textWidth, float.PositiveInfinity).y;
      var titleHeight = originalTitle.GetPreferredValues(
          originalTitle.text, textWidth, float.PositiveInfinity).y;
      var nativeHeight = Mathf.Max(OriginalPanel.rect.height,
          bodyHeight + titleHeight + 28 + 8);
      return nativeWidth
          > TooltipLayoutMath.Width(Screen.width, scale.x, nativeWidth) + 0.5f
          || nativeHeight
          > TooltipLayoutMath.MaximumHeight(Screen.height, scale.y);
    }

    /// <summary>
    /// Builds the panel, the title, a masked viewport holding the body, the hint, and a track with
    /// a thumb. The background copies the native panel's Image settings, or uses a fixed color when
    /// no Image is found. Every added graphic has raycasting off, so the panel takes no pointer
    /// input.
    /// </summary>
    private void Build()
    {
      panel = NewRect("HE_LongItemTooltip", root);
      var panelImage = panel.gameObject.AddComponent<UnityEngine.UI.Image>();
      var nativeImage = OriginalPanel.GetComponent<UnityEngine.UI.Image>();
      if (nativeImage == null)
        nativeImage = OriginalPanel.GetComponentInChildren<
            UnityEngine.UI.Image>(true);
      if (nativeImage != null) {
        panelImage.sprite = nativeImage.sprite;
        panelImage.type = nativeImage.type;
        panelImage.color = nativeImage.color;
        panelImage.material = nativeImage.material;
        panelImage.pixelsPerUnitMultiplier =
            nativeImage.pixelsPerUnitMultiplier;
      } else {
        panelImage.color = new Color(0.1f, 0.09f, 0.08f, 0.98f);
      }
      panelImage.raycastTarget = false;
      title = CopyText(originalTitle, "HE_Topic", panel);
      title.overflowMode = TMPro.TextOverflowModes.Masking;
      viewport = NewRect("HE_DescriptionViewport", panel);
      // Clips body text that the scroll offset moves outside the viewport.
      viewport.gameObject.AddComponent<UnityEngine.UI.RectMask2D>();
      body = CopyText(originalBody, "HE_Description", viewport);
      hint = CopyText(originalBody, "HE_ScrollHint", panel);
      hint.fontSize = Mathf.Min(16, originalBody.fontSize * 0.8f);
      hint.color = new Color(0.82f, 0.76f, 0.63f);
      track = NewRect("HE_ScrollTrack", panel);
      var trackImage = track.gameObject.AddComponent<UnityEngine.UI.Image>();
      trackImage.color = new Color(0.5f, 0.45f, 0.35f, 0.3f);
      trackImage.raycastTarget = false;
      thumb = NewRect("HE_ScrollThumb", track);
      var thumbImage = thumb.gameObject.AddComponent<UnityEngine.UI.Image>();
      thumbImage.color = new Color(0.85f, 0.7f, 0.4f, 0.9f);
      thumbImage.raycastTarget = false;
    }

    /// <summary>
    /// Anchors and pivots at the top-left, so SetRect can place children by x and a distance down
    /// from the top.
    /// </summary>
    private static RectTransform NewRect(string name, Transform parent)
    {
      var rect = new GameObject(name, typeof(RectTransform))
                     .GetComponent<RectTransform>();
      rect.SetParent(parent, false);
      rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
      rect.pivot = new Vector2(0, 1);
      return rect;
    }

    /// <summary>
    /// Clones a native text and disables any size fitters and layout groups under it, so only
    /// RefreshLayout sets its size. It forces top-left, wrapped, fixed-size text with overflow
    /// allowed, so the preferred height measured later matches what is drawn.
    /// </summary>
    private static TMPro.TMP_Text CopyText(TMPro.TMP_Text source,
        string name, Transform parent)
    {
      var text = Object.Instantiate(source, parent, false);
      text.name = name;
      text.gameObject.SetActive(true);
      foreach (var fitter in text.GetComponentsInChildren<
                   UnityEngine.UI.ContentSizeFitter>(true))
        fitter.enabled = false;
      foreach (var group in text.GetComponentsInChildren<
                   UnityEngine.UI.LayoutGroup>(true))
        group.enabled = false;
      foreach (var graphic in text.GetComponentsInChildren<
                   UnityEngine.UI.Graphic>(true))
        graphic.raycastTarget = false;
      var rect = text.rectTransform;
      rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
      rect.pivot = new Vector2(0, 1);
      rect.localScale = Vector3.one;
      rect.localRotation = Quaternion.identity;
      text.enableAutoSizing = false;
      text.textWrappingMode = TMPro.TextWrappingModes.Normal;
      // Without this, the viewport's RectMask2D would not clip the body.
      text.maskable = true;
      text.overflowMode = TMPro.TextOverflowModes.Overflow;
      text.alignment = TMPro.TextAlignmentOptions.TopLeft;
      return text;
    }

    /// <summary>
    /// Becomes false once Dispose clears panel or once any referenced Unity object is destroyed,
    /// because Unity's null comparison treats destroyed objects as null.
    /// </summary>
    internal bool Alive => tooltip != null && Owner != null && panel != null
        && OriginalPanel != null;
    internal bool Visible => Alive && tooltip.activeInHierarchy;
    internal bool HasScroll => Visible && layout.MaxScroll > 0;

    internal bool Refresh()
    {
      if (!Alive || !NeedsReplacement()) return false;
      return RefreshLayout();
    }

    /// <summary>
    /// Copies the current native texts, measures them at the panel's text width, and lays out
    /// title, viewport, hint and track from the top down, with 14 units of outer padding and 8
    /// between sections. Returns false without laying out when the root scale is near zero.
    /// </summary>
    private bool RefreshLayout()
    {
      if (!Alive) return false;
      lastBody = originalBody.text;
      lastTitle = originalTitle.text;
      body.text = lastBody;
      title.text = lastTitle;
      hint.text = Localization.instance.Localize(UiTextIds.TooltipScroll);
      screenWidth = Screen.width;
      screenHeight = Screen.height;
      var scale = root.lossyScale;
      scaleX = scale.x;
      scaleY = scale.y;
      if (scaleX <= 0.001f || scaleY <= 0.001f) return false;
      width = TooltipLayoutMath.Width(screenWidth, scaleX,
          OriginalPanel.rect.width);
      var contentX = TooltipLayoutMath.Padding;
      // Leaves room for the scroll track; for example, a width of 400 gives 400 - 28 - 10 = 362
      // units for text.
      var textWidth = Mathf.Max(1, width - contentX * 2 - TooltipLayoutMath.ScrollGutter);
      var titleHeight = title.GetPreferredValues(title.text, textWidth,
          float.PositiveInfinity).y;
      var bodyHeight = body.GetPreferredValues(body.text, textWidth,
          float.PositiveInfinity).y;
      var hintHeight = hint.GetPreferredValues(hint.text, textWidth,
          float.PositiveInfinity).y;
      layout = TooltipLayoutMath.Measure(screenHeight, scaleY, titleHeight,
          bodyHeight, hintHeight);
      panel.sizeDelta = new Vector2(width, layout.Height);
      SetRect(title.rectTransform, contentX, TooltipLayoutMath.Padding, textWidth, layout.HeaderHeight);
      var viewportTop = TooltipLayoutMath.Padding + layout.HeaderHeight + TooltipLayoutMath.Gap;
      SetRect(viewport, contentX, viewportTop, textWidth, layout.BodyHeight);
      // The body keeps its full preferred height inside the viewport; scrolling moves it rather
      // than resizing it.
      body.rectTransform.sizeDelta = new Vector2(textWidth, bodyHeight);
      var footerTop = viewportTop + layout.BodyHeight + TooltipLayoutMath.Gap;
      SetRect(hint.rectTransform, contentX, footerTop, textWidth,
          layout.FooterHeight);
      hint.gameObject.SetActive(layout.MaxScroll > 0);
      track.gameObject.SetActive(layout.MaxScroll > 0);
      SetRect(track, width - contentX - 4, viewportTop, 4,
          layout.BodyHeight);
      // Thumb height follows the visible fraction: a 300-unit viewport over 900 units of text
      // gives 300*300/900 = 100, bounded below by 16 and above by the viewport height.
      var thumbHeight = Mathf.Min(layout.BodyHeight,
          Mathf.Max(16, layout.BodyHeight * layout.BodyHeight
              / Mathf.Max(bodyHeight, 1)));
      thumb.sizeDelta = new Vector2(4f, thumbHeight);
      // Re-applies the existing offset against the new MaxScroll and repositions the body and
      // thumb.
      Scroll(0);
      return true;
    }

    /// <summary>
    /// Top is a distance down from the parent's top edge, hence the negated y with top-left
    /// anchors.
    /// </summary>
    private static void SetRect(RectTransform rect, float x, float top,
        float width, float height)
    {
      rect.anchoredPosition = new Vector2(x, -top);
      rect.sizeDelta = new Vector2(width, height);
    }

    /// <summary>
    /// Any change in screen size, root scale or native text triggers a full Refresh, which also
    /// ends the view when the tooltip no longer overflows. Input is read only when there is
    /// something to scroll. The page keys move 80 percent of the viewport, for example 240 units
    /// for a 300-unit viewport. The wheel acts only while the pointer is over the owner.
    /// </summary>
    internal bool Tick()
    {
      if (!Alive) return false;
      var scale = root.lossyScale;
      if (screenWidth != Screen.width || screenHeight != Screen.height ||
          Mathf.Abs(scale.x - scaleX) > 0.001f ||
          Mathf.Abs(scale.y - scaleY) > 0.001f ||
          lastBody != originalBody.text || lastTitle != originalTitle.text) {
        if (!Refresh()) return false;
      }
      Place();
      if (!HasScroll) return true;
      var pointer = (Vector2)global::ZInput.pointerPosition;
      if (PointerOnOwner(pointer))
        Wheel(global::ZInput.GetMouseScrollWheel());
      if (global::ZInput.GetKeyDown(KeyCode.PageDown, true))
        Scroll(layout.BodyHeight * 0.8f);
      if (global::ZInput.GetKeyDown(KeyCode.PageUp, true))
        Scroll(-layout.BodyHeight * 0.8f);
      return true;
    }

    /// <summary>
    /// Treats the pointer position as a world point, converts it into the owner's local space and
    /// tests it against the owner's rect.
    /// </summary>
    internal bool PointerOnOwner(Vector2 point)
    {
      if (ownerRect == null) return false;
      return ownerRect.rect.Contains(
          ownerRect.InverseTransformPoint(new Vector3(point.x, point.y, 0)));
    }

    /// <summary>
    /// Each wheel event moves a fixed 64 units whatever its size; the sign is inverted, so a
    /// positive delta lowers the offset toward the top.
    /// </summary>
    internal void Wheel(float delta)
    {
      if (delta == 0 || wheelFrame == Time.frameCount || !HasScroll) return;
      wheelFrame = Time.frameCount;
      Scroll(-System.Math.Sign(delta) * 64f);
    }

    /// <summary>
    /// A positive offset lifts the body within the masked viewport. The thumb moves along the free
    /// length of the track in proportion: with a 300-unit viewport, a 100-unit thumb and the offset
    /// at half of MaxScroll, it sits 100 units down.
    /// </summary>
    private void Scroll(float delta)
    {
      scrollOffset = TooltipLayoutMath.Scroll(scrollOffset, layout.MaxScroll,
          delta);
      body.rectTransform.anchoredPosition = new Vector2(0, scrollOffset);
      var ratio = layout.MaxScroll > 0 ? scrollOffset / layout.MaxScroll : 0;
      thumb.anchoredPosition = new Vector2(0,
          -(layout.BodyHeight - thumb.sizeDelta.y) * ratio);
    }

    /// <summary>
    /// Passes the panel size in screen units (local size times scale) and the owner's edges to
    /// TooltipLayoutMath.Place, and keeps the root's z position.
    /// </summary>
    private void Place()
    {
      if (!Alive || ownerRect == null) return;
      ownerRect.GetWorldCorners(corners);
      var position = TooltipLayoutMath.Place(Screen.width, Screen.height,
          width * scaleX, layout.Height * scaleY, corners[0].x, corners[2].x,
          corners[2].y);
      panel.position = new Vector3(position.Left, position.Top,
          root.position.z);
    }

    /// <summary>
    /// Restores the native panel's saved active state and, if that state is active, rebuilds and
    /// clamps the panel before it is shown again. The replacement is deactivated at once because
    /// Destroy takes effect only later in the frame; clearing panel makes Alive false from then on.
    /// </summary>
    internal void Dispose()
    {
      if (OriginalPanel != null) {
        OriginalPanel.gameObject.SetActive(originalActive);
        if (originalActive) {
          UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(
              OriginalPanel);
          Utils.ClampUIToScreen(OriginalPanel);
        }
      }
      if (panel != null) {
        panel.gameObject.SetActive(false);
        Object.Destroy(panel.gameObject);
      }
      panel = null;
    }
  }

  internal static class ItemTooltipController
  {
    private static ConfigEntry<bool> enabled;
    /// <summary>
    /// Screen size and tooltip scale seen at the last Attach; Tick retries Attach only when one of
    /// them changes, so a tooltip that fit is not measured again every frame. Setting lastWidth to
    /// -1 forces a retry once the setting is turned back on.
    /// </summary>
    private static int lastWidth;
    private static int lastHeight;
    private static Vector3 lastScale;
    /// <summary>
    /// Limits the failure warning to one log entry.
    /// </summary>
    private static bool warned;
    internal static bool Enabled =>
        enabled?.Value ?? false;
    internal static void RegisterConfig(ConfigFile config)
    {
      enabled = config.Bind("Compatibility", "Enable long item tooltips",
          true,
          "Fit oversized HaldorExpansion item tooltips to the screen and " +
          "scroll their descriptions. Disable to use the original tooltip " +
          "or another UI mod. Local client setting. Changes made through a " +
          "configuration manager apply while playing.");
    }
    internal static LongItemTooltipView Current { get; private set; }

    /// <summary>
    /// Topics treated as the mod's own items, matched either as written or after localization.
    /// </summary>
    private static readonly string[] ItemKeys = {
        "$item_brisingamen", "$item_chest_delayeddoom",
        "$item_norn_thread", "$item_chest_pitking",
        "$item_weapon_gritcestus", "$item_bow_heloath",
        "$item_crossbow_silenthunt", "$item_cape_woundedbeast",
        "$item_cape_fracturedbreath", "$item_cape_peltofhelheim",
        "$item_valrator_he_berserker_axe",
        "$item_valrator_he_berserker_cloak",
        "$item_valrator_he_berserker_helmet",
        "$item_valrator_he_idol",
        "$item_valrator_he_adamantine_idol"
    };

    private static bool IsModItem(UITooltip owner)
    {
      if (owner == null || string.IsNullOrEmpty(owner.m_topic))
        return false;
      foreach (var key in ItemKeys) {
        if (owner.m_topic == key) return true;
        if (Localization.instance != null &&
            owner.m_topic == Localization.instance.Localize(key))
          return true;
      }
      return false;
    }

    /// <summary>
    /// Records the screen size and scale even for items that are not listed, so Tick does not retry
    /// them until something changes. Exceptions from TryCreate become a single warning.
    /// </summary>
    internal static void Attach(UITooltip owner, GameObject tooltip)
    {
      if (!Enabled || Current != null || tooltip == null) return;
      lastWidth = Screen.width;
      lastHeight = Screen.height;
      lastScale = tooltip.transform.lossyScale;
      if (!IsModItem(owner)) return;
      try {
        Current = LongItemTooltipView.TryCreate(owner, tooltip);
      } catch (System.Exception error) {
        Failed(error);
      }
    }

    /// <summary>
    /// Drops the current view if the owner changed or is no longer a listed item, then refreshes
    /// the view or tries to attach a new one; a refresh that finds no overflow ends the view and
    /// the native tooltip returns.
    /// </summary>
    internal static void Refresh(UITooltip owner, GameObject tooltip)
    {
      if (!Enabled) {
        Reset();
        lastWidth = -1;
        return;
      }
      if (Current != null && (Current.Owner != owner || !IsModItem(owner)))
        Reset();
      try {
        if (Current != null) {
          if (!Current.Refresh()) Reset();
        } else {
          Attach(owner, tooltip);
        }
      } catch (System.Exception error) {
        Failed(error);
      }
    }

    /// <summary>
    /// Per-frame counterpart of Refresh; when there is no view, it retries Attach only after a
    /// screen or scale change.
    /// </summary>
    internal static void Tick(UITooltip owner, GameObject tooltip)
    {
      if (!Enabled) {
        Reset();
        lastWidth = -1;
        return;
      }
      if (Current != null && (!Current.Alive || Current.Owner != owner))
        Reset();
      try {
        if (Current != null) {
          if (!Current.Tick()) Reset();
        } else if (tooltip != null) {
          if (lastWidth != Screen.width || lastHeight != Screen.height ||
              lastScale != tooltip.transform.lossyScale)
            Attach(owner, tooltip);
        }
      } catch (System.Exception error) {
        Failed(error);
      }
    }

    /// <summary>
    /// Clears Current before disposing, so Current is already null while Dispose runs, even if
    /// Dispose throws.
    /// </summary>
    internal static void Reset()
    {
      var current = Current;
      Current = null;
      current?.Dispose();
    }

    private static void Failed(System.Exception error)
    {
      Reset();
      if (warned) return;
      warned = true;
      HaldorExpansionPlugin.Log?.LogWarning(
          "[HaldorExpansion] Long tooltip unavailable; using vanilla " +
          "tooltip. " + error);
    }
  }
}
