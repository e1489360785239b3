// Plain stand-in of Unity's UI, TextMeshPro and event system for this project: components hold
// their settings and draw nothing; buttons invoke their listeners when clicked; text measures its
// preferred size from the characters and the font size.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> listeners = new List<Action>();
        public void AddListener(Action call) => listeners.Add(call);
        public void RemoveListener(Action call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }
    public delegate void UnityAction();
}

namespace UnityEngine.EventSystems
{
    [RequireRectTransform]
    public class UIBehaviour : MonoBehaviour { public bool IsActive() => isActiveAndEnabled; }
    public class PointerEventData
    {
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
        public GameObject pointerEnter { get; set; }
        public bool used { get; private set; }
        public void Use() => used = true;
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    [RequireRectTransform]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas { get { var c = this; for (var t = transform.parent; t != null; t = t.parent) { var p = t.GetComponent<Canvas>(); if (p != null) c = p; } return c; } }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, where this call brings every canvas's layout
        /// and graphics up to date before it returns.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }
    public class Font : Object { }
    /// <summary>An overlay canvas maps world to screen one to one; a camera converts for the other modes.</summary>
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam != null ? (Vector2)cam.WorldToScreenPoint(worldPoint) : (Vector2)worldPoint;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public virtual void SetAllDirty() { }
        public virtual void SetVerticesDirty() { }
        /// <summary>
        /// Sets the alpha of color at once and ignores duration and ignoreTimeScale, unlike Unity,
        /// which fades the canvas renderer's alpha over time and leaves the color property as it
        /// was.
        /// </summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { var c = color; c.a = alpha; color = c; }
    }
    public class MaskableGraphic : Graphic { public bool maskable { get; set; } = true; }
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public Sprite sprite { get; set; }
        /// <summary>
        /// Reads and writes the same field as sprite, unlike Unity, where overrideSprite is kept
        /// apart, setting it leaves sprite unchanged, and reading it falls back to sprite only when
        /// no override is set.
        /// </summary>
        public Sprite overrideSprite { get => sprite; set => sprite = value; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool fillClockwise { get; set; } = true;
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public bool useSpriteMesh { get; set; }
        public void SetNativeSize() { if (sprite != null) rectTransform.sizeDelta = sprite.rect.size; }
    }
    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float preferredWidth => text.Length * fontSize * 0.5f;
        /// <summary>
        /// Always one line high, however many newlines the text has, so "a\nb" at size 14 gives
        /// 16.8; Unity measures wrapped and broken lines with the font.
        /// </summary>
        public float preferredHeight => fontSize * 1.2f;
    }
    public class RectMask2D : UIBehaviour { }
    public class Shadow : UIBehaviour { public Color effectColor { get; set; } = new Color(0, 0, 0, 0.5f); public Vector2 effectDistance { get; set; } = new Vector2(1, -1); public bool useGraphicAlpha { get; set; } = true; }
    public class Outline : Shadow { }
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }
    public abstract class LayoutGroup : UIBehaviour { public TextAnchor childAlignment { get; set; } }
    public static class LayoutRebuilder
    {
        /// <summary>
        /// Both methods here do nothing, unlike Unity, where the first recomputes the layout under
        /// the given rect at once and the second queues it for the next rebuild.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }
    public struct ColorBlock
    {
        public Color normalColor { get; set; } public Color highlightedColor { get; set; } public Color pressedColor { get; set; }
        public Color selectedColor { get; set; } public Color disabledColor { get; set; } public float colorMultiplier { get; set; } public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.gray, colorMultiplier = 1f, fadeDuration = 0.1f };
    }
    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
    }
    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        /// <summary>What a click does: invokes the listeners when the button is active and interactable.</summary>
        public void Press() { if (IsActive() && interactable) onClick.Invoke(); }
    }
    public class Scrollbar : Selectable { public float value { get; set; } public float size { get; set; } }
    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public float verticalNormalizedPosition { get; set; }
        public float horizontalNormalizedPosition { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public Vector2 normalizedPosition { get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); set { horizontalNormalizedPosition = value.x; verticalNormalizedPosition = value.y; } }
        public Vector2 velocity { get; set; }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void OnScroll(PointerEventData data) { verticalNormalizedPosition = Mathf.Clamp01(verticalNormalizedPosition + data.scrollDelta.y * scrollSensitivity * 0.01f); }
        public void StopMovement() => velocity = Vector2.zero;
    }
}

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace TMPro
{
    using UnityEngine;
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, CaplineLeft = 8193 }
    public class TMP_FontAsset : Object { }
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool richText { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode != TextWrappingModes.NoWrap; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float lineSpacing { get; set; }
        public float characterSpacing { get; set; }
        public Vector4 margin { get; set; }
        public Color faceColor { get => color; set => color = value; }
        public float preferredWidth => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).x;
        public float preferredHeight => GetPreferredValues(text, rectTransform != null ? rectTransform.rect.width : float.PositiveInfinity, float.PositiveInfinity).y;
        public Vector2 GetPreferredValues() => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            // Each character is half the font size wide and a line is 1.2 font sizes high; lines wrap at width.
            float charWidth = fontSize * 0.5f, lineHeight = fontSize * 1.2f; int lines = 0; float widest = 0f;
            foreach (var raw in (value ?? "").Split('\n'))
            {
                float w = raw.Length * charWidth; widest = Mathf.Max(widest, Mathf.Min(w, width));
                lines += textWrappingMode == TextWrappingModes.NoWrap || float.IsInfinity(width) || width <= 0f ? 1 : Mathf.Max(1, Mathf.CeilToInt(w / width));
            }
            return new Vector2(widest, lines * lineHeight);
        }
        public void ForceMeshUpdate() { }
        public void SetText(string value) => text = value;
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_InputField : UnityEngine.UI.Selectable { public string text { get; set; } = ""; }
}
