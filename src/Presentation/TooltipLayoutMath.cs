/*
 * Does the size and position arithmetic for a tooltip. Width and MaximumHeight bound it by the
 * screen and divide by scale, so their results and Measure's are in unscaled units. Measure splits
 * the height into header, body and an optional footer, and reports how far the body can scroll.
 * Place puts the tooltip beside a source rectangle, and Scroll keeps an offset within the range
 * Measure reports.
 */
using System;

namespace HaldorExpansion.Presentation
{
    internal static class TooltipLayoutMath
    {
        internal const float Margin = 12f;
        internal const float Padding = 14f;
        internal const float Gap = 8f;
        internal const float ScrollGutter = 10f;

        internal struct Layout
        {
            internal float Height;
            internal float HeaderHeight;
            internal float BodyHeight;
            internal float FooterHeight;
            internal float MaxScroll;
        }

        internal struct Position
        {
            internal float Left;
            internal float Top;
        }

        internal static float Width(float screenWidth, float scale, float preferredWidth)
        {
            // Keeps a Margin on each side and converts to unscaled units, with a floor of 1. For
            // example, screen 1920, scale 2 and preferred 600 give (1920-24)/2 = 948, so 600 is
            // kept.
            return Math.Max(1f, Math.Min(preferredWidth, (screenWidth - Margin * 2f) / scale));
        }

        internal static float MaximumHeight(float screenHeight, float scale)
        {
            // Takes the smaller of 90% of the screen or the screen less both margins. For example,
            // 1080 gives min(972, 1056) = 972, which is then divided by scale.
            return Math.Max(1f, Math.Min(screenHeight * 0.90f, screenHeight - Margin * 2f) / scale);
        }

        internal static Layout Measure(
            float screenHeight,
            float scale,
            float header,
            float content,
            float footer)
        {
            float maximumHeight = MaximumHeight(screenHeight, scale);
            // The header is capped at 30% of the maximum height so the body keeps room.
            header = Math.Min(Math.Max(0f, header), maximumHeight * 0.30f);
            float bodyLimit = Math.Max(1f, maximumHeight - Padding * 2f - header - Gap);
            // A footer appears only when the content overflows, and its height plus a second Gap
            // then come out of the body.
            bool scrolling = content > bodyLimit;
            footer = scrolling ? Math.Min(Math.Max(0f, footer), maximumHeight * 0.10f) : 0f;
            if (scrolling)
            {
                bodyLimit = Math.Max(1f, bodyLimit - footer - Gap);
            }

            // For example, screen 1080, scale 1, header 100, content 1000 and footer 40 give
            // bodyLimit 836, which scrolls and becomes 788. Height is then 972 and MaxScroll is
            // 212.
            float body = Math.Min(Math.Max(0f, content), bodyLimit);
            return new Layout
            {
                HeaderHeight = header,
                BodyHeight = body,
                FooterHeight = footer,
                Height = Padding * 2f + header + Gap + body + (scrolling ? footer + Gap : 0f),
                MaxScroll = Math.Max(0f, content - body)
            };
        }

        internal static Position Place(
            float screenWidth,
            float screenHeight,
            float width,
            float height,
            float sourceLeft,
            float sourceRight,
            float sourceTop)
        {
            // Prefers the right side of the source and flips to its left side if that would cross
            // the right margin. It then clamps into the screen either way.
            float left = sourceRight + Margin;
            if (left + width > screenWidth - Margin)
            {
                left = sourceLeft - Margin - width;
            }
            // Top is clamped to [height + Margin, screenHeight - Margin]. When the first bound
            // exceeds the second, Min wins.
            return new Position
            {
                Left = Math.Max(Margin, Math.Min(left, screenWidth - Margin - width)),
                Top = Math.Min(screenHeight - Margin, Math.Max(height + Margin, sourceTop))
            };
        }

        internal static float Scroll(float offset, float maximum, float delta)
        {
            // A maximum of 0, as Measure gives when the content fits, pins the offset at 0.
            return Math.Max(0f, Math.Min(maximum, offset + delta));
        }
    }
}
