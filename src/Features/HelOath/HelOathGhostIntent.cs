using System;

namespace HaldorExpansion.Features.HelOath
{
    internal sealed class HelOathGhostIntent
    {
        private float focusUntil, followUntil;
        internal bool Following { get; private set; }
        internal bool Focused(float now) { return now < focusUntil; }
        internal void Focus(float now) { focusUntil = Math.Max(focusUntil, now + 2.2f); }

        internal void Update(float now, float ownerSpeed, float ownerDistance, bool aiming)
        {
            if (aiming) Focus(now);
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
            if (ownerSpeed > 0.55f || ownerDistance > 6.7f)
            { Following = true; followUntil = now + 0.65f; }
            else if (now >= followUntil && ownerDistance <= 5.9f)
                Following = false;
        }
    }
}
