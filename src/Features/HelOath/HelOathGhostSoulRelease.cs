/*
 * Lifts a released aura from its spawn point with a small sideways waver over a configured
 * duration, fading its alpha and emission as it goes. It frees the aura's resources when the time
 * ends, when the owner disappears, or when this object is destroyed.
 */
using UnityEngine;

namespace HaldorExpansion.Features.HelOath
{
    internal sealed class HelOathGhostSoulRelease : MonoBehaviour
    {
        private HelOathGhostAura aura;
        private Transform owner;
        private Vector3 origin;
        private float elapsed;

        internal void Initialize(HelOathGhostAura effect, Transform player)
        {
            aura = effect;
            owner = player;
            // The rise and waver are applied from this fixed start point, not added to the current
            // position.
            origin = transform.position;
        }

        private void Update()
        {
            if (aura == null)
                return;
            if (owner == null || !owner.gameObject.activeInHierarchy)
            {
                aura.DestroyResources();
                return;
            }

            elapsed += Time.deltaTime;
            // The duration is floored at 0.1 s, so t can always reach 1.
            float duration = Mathf.Max(0.1f, HelOathGhostVisualSettings.AuraReleaseDuration);
            float t = Mathf.Clamp01(elapsed / duration);
            // The rise curve is 0.35t + 0.65t², which starts with some upward speed, accelerates,
            // and reaches the full height at t = 1.
            float rise = Mathf.Max(0f, HelOathGhostVisualSettings.AuraReleaseHeight) * (0.35f * t + 0.65f * t * t);
            float waver = Mathf.Sin(t * Mathf.PI) * 0.22f;
            transform.position = origin + new Vector3(waver * Mathf.Sin(t * 5f), rise, waver * Mathf.Sin(t * 3f));

            float fadeDelay = Mathf.Clamp(HelOathGhostVisualSettings.AuraReleaseFadeStart, 0f, 0.95f);
            // Alpha stays at 1 until t passes the fade start, then smoothsteps to 0 by t = 1.
            // Capping the start at 0.95 keeps the divisor nonzero.
            float effectAlpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - fadeDelay) / (1f - fadeDelay)));
            float emissionFade = Mathf.Clamp(HelOathGhostVisualSettings.AuraReleaseEmissionFraction, 0.01f, 1f);
            // Emission fades over only the first fraction of t. The 0.01 floor keeps the division
            // finite.
            float emissionAmount = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / emissionFade));
            aura.UpdateRelease(effectAlpha, emissionAmount);
            if (t >= 1f)
                aura.DestroyResources();
        }

        private void OnDestroy()
        {
            aura?.DestroyResources();
            aura = null;
        }
    }
}
