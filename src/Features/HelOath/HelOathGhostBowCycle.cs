/*
 * Tracks a bow's draw and release per numbered cycle: Draw accumulates time for a cycle not yet
 * fired, Ready checks enough frames and seconds were drawn, and Fire marks the cycle released and
 * opens a release window. During that window and for cycles at or below ReleasedCycle, drawing is
 * refused.
 */
using System;

namespace HaldorExpansion.Features.HelOath
{
    internal sealed class HelOathGhostBowCycle
    {
        internal const float MinimumDraw = .3f, MinimumRelease = .12f;
        private int drawingCycle;
        private int drawnFrames;
        private float drawnSeconds;
        private float releaseUntil;
        internal float RequiredDraw { get; set; } = MinimumDraw;
        internal int ReleasedCycle { get; private set; }
        internal bool Releasing(float now) { return now < releaseUntil; }
        /// <summary>
        /// Denominator is never below 0.3, so RequiredDraw 0.2 with 0.15 s drawn gives 0.5.
        /// </summary>
        internal float DrawProgress { get { return Math.Min(1f, drawnSeconds / Math.Max(MinimumDraw, RequiredDraw)); } }
        internal bool WantsDraw(int cycle, float now) { return cycle > ReleasedCycle && !Releasing(now); }
        internal bool Draw(int cycle, float now, float dt)
        {
            if (!WantsDraw(cycle, now)) return false;
            if (drawingCycle != cycle) { drawingCycle = cycle; drawnFrames = 0; drawnSeconds = 0f; }
            // Each step is capped at 0.1 s, so the default 0.3 s needs at least three frames.
            if (dt > 0f) { drawnFrames++; drawnSeconds += Math.Min(dt, .1f); }
            return true;
        }
        internal bool Ready(int cycle, float now)
        {
            // The tiny tolerance lets three 0.1 steps whose float sum lands just under 0.3 still
            // count.
            return drawingCycle == cycle && WantsDraw(cycle, now) && drawnFrames >= 2 && drawnSeconds + .00001f >= Math.Max(MinimumDraw, RequiredDraw);
        }
        internal bool Fire(int cycle, float now, float duration)
        {
            if (!Ready(cycle, now)) return false;
            ReleasedCycle = cycle; releaseUntil = now + Math.Max(MinimumRelease, duration); drawingCycle = drawnFrames = 0; drawnSeconds = 0f; return true;
        }
        internal void CancelDraw(int cycle) { if (drawingCycle != cycle) return; drawingCycle = drawnFrames = 0; drawnSeconds = 0f; }
        /// <summary>
        /// ReleasedCycle is kept, so an already fired cycle stays unable to draw.
        /// </summary>
        internal void Cancel() { releaseUntil = 0f; drawingCycle = drawnFrames = 0; drawnSeconds = 0f; }
    }
}
