/*
 * Checks the tooltip geometry helpers with fixed screen sizes. Measure splits a height budget into
 * a header, a scrolling body and a footer. Scroll clamps an offset, Width fits the tooltip to the
 * screen, and Place puts it beside an anchor span while keeping it on screen.
 */
using HaldorExpansion.Presentation;
using Xunit;

namespace HaldorExpansion.Tests
{
    public class TooltipLayoutMathTests
    {
        [Fact]
        public void Measure_scrolls_only_overflowing_content()
        {
            // 100+1000+40 overflows the 972 available, so the body shrinks to 788 and can scroll
            // 1000-788=212.
            TooltipLayoutMath.Layout tall = TooltipLayoutMath.Measure(1080, 1, 100, 1000, 40);
            Assert.Equal((972f, 100f, 788f, 40f, 212f), (tall.Height, tall.HeaderHeight, tall.BodyHeight, tall.FooterHeight, tall.MaxScroll));

            // Content that fits keeps its body height of 300, the footer drops to 0 and no scroll
            // is allowed.
            TooltipLayoutMath.Layout small = TooltipLayoutMath.Measure(1080, 1, 100, 300, 40);
            Assert.Equal((436f, 300f, 0f, 0f), (small.Height, small.BodyHeight, small.FooterHeight, small.MaxScroll));

            // A tall header of 500 is capped: at 291.6 on scale 1, and half of that at scale 2.
            Assert.Equal(291.6f, TooltipLayoutMath.Measure(1080, 1, 500, 10, 40).HeaderHeight, 3);
            Assert.Equal(145.8f, TooltipLayoutMath.Measure(1080, 2, 500, 10, 40).HeaderHeight, 3);
        }

        [Fact]
        public void Scroll_stays_within_range()
        {
            // The offset plus the delta is clamped to 0..max: 10+64=74, 200+64 stops at 212, and
            // 10-64 stops at 0. A max of 0 pins the offset at 0.
            Assert.Equal(74f, TooltipLayoutMath.Scroll(10, 212, 64));
            Assert.Equal(212f, TooltipLayoutMath.Scroll(200, 212, 64));
            Assert.Equal(0f, TooltipLayoutMath.Scroll(10, 212, -64));
            Assert.Equal(0f, TooltipLayoutMath.Scroll(0, 0, 64));
        }

        [Fact]
        public void Width_and_place_keep_tooltip_on_screen()
        {
            // The preferred 600 is kept when it fits. At 1000 wide and scale 2 it shrinks to 488,
            // and it never goes below 1.
            Assert.Equal(600f, TooltipLayoutMath.Width(1920, 2, 600));
            Assert.Equal(488f, TooltipLayoutMath.Width(1000, 2, 600));
            Assert.Equal(1f, TooltipLayoutMath.Width(10, 1, 600));

            // The tooltip goes to the right of the span end with a 12 gap, so 200+12=212, and Top
            // stays at 500.
            TooltipLayoutMath.Position right = TooltipLayoutMath.Place(1920, 1080, 400, 300, 100, 200, 500);
            Assert.Equal((212f, 500f), (right.Left, right.Top));
            // When 1600+12+400 would pass 1920, the tooltip flips to the left of the span start:
            // 1500-12-400=1088.
            Assert.Equal(1088f, TooltipLayoutMath.Place(1920, 1080, 400, 300, 1500, 1600, 500).Left);
            // Here neither side fits, so Left clamps to the 12 margin and Top moves to 312.
            TooltipLayoutMath.Position low = TooltipLayoutMath.Place(1920, 1080, 400, 300, 300, 1600, 100);
            Assert.Equal((12f, 312f), (low.Left, low.Top));
            // A top beyond the screen is clamped to 1068.
            Assert.Equal(1068f, TooltipLayoutMath.Place(1920, 1080, 400, 300, 100, 200, 2000).Top);
        }
    }
}
