/*
 * Tracks a ghost leaving play. Retiring plus a hold deadline keep it waiting, fading forbids
 * firing, and Reappear can undo a fade only when the ghost was never retired.
 */
using System;

namespace HaldorExpansion.Features.HelOath
{
    internal sealed class HelOathGhostDeparture
    {
        private float holdUntil;
        internal bool Retiring { get; private set; }
        internal bool Fading { get; private set; }
        internal bool CanFire { get { return !Fading; } }
        internal void Retire(float now = 0f, float grace = 0f)
        { if (!Retiring && !Fading) holdUntil = Math.Max(holdUntil, now + grace); Retiring = true; }
        internal void HoldRelease(float until) { if (!Fading) holdUntil = Math.Max(holdUntil, until); }
        internal void ReleaseHoldForSwap() { holdUntil = 0f; }
        internal bool Waiting(float now) { return !Fading && now < holdUntil; }
        internal void BeginFade(bool spent) { Retiring |= spent; Fading = true; }
        internal void Reappear() { if (!Retiring) Fading = false; }
    }
}
