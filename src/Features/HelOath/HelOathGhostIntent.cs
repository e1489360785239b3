/*
 * Decides whether a ghost follows its owner or holds its spot, with hysteresis. Following starts
 * at once and ends only after a release delay and once the owner is close again. Aiming extends a
 * combat focus window.
 */
using System;

namespace HaldorExpansion.Features.HelOath
{
    internal sealed class HelOathGhostIntent
    {
        private float focusUntil, followUntil;
        internal bool Following { get; private set; }
        internal bool Focused(float now) { return now < focusUntil; }
        internal void Focus(float now) { focusUntil = Math.Max(focusUntil, now + HelOathGhostMotion.CombatHoldSeconds); }

        internal void Update(float now, float ownerSpeed, float ownerDistance, bool aiming)
        {
            if (aiming) Focus(now);
            // Being too close (under 3.2) also triggers following. Following ends after 0.8 s only
            // within 7.5, so between 7.5 and 8 the current state is kept.
            if (ownerSpeed > 0.6f || ownerDistance > 8f || ownerDistance < 3.2f)
            {
                Following = true;
                followUntil = now + 0.8f;
            }
            else if (now >= followUntil && ownerDistance < 7.5f) Following = false;
        }

        internal void UpdateEscort(float now, float ownerSpeed, float ownerDistance, bool aiming)
        {
            if (aiming) Focus(now);
            // The escort variant uses the shared motion constants: it follows above 0.55 speed or
            // past 6.7 and releases after 0.65 s within 5.9.
            if (ownerSpeed > HelOathGhostMotion.EscortMoveThreshold || ownerDistance > HelOathGhostMotion.EscortRejoinDistance)
            { Following = true; followUntil = now + HelOathGhostMotion.EscortFollowReleaseSeconds; }
            else if (now >= followUntil && ownerDistance <= HelOathGhostMotion.EscortHoldMaxRadius)
                Following = false;
        }
    }
}
