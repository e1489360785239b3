/*
 * Holds the tuning values for the ghost's look: body opacity, tint, glow and pulse, plus aura
 * colors, motion, emitter shape, ground and veil layers, and release timing. Body and aura colors
 * are built once from the per-channel constants.
 */
using UnityEngine;

namespace HaldorExpansion.Features.HelOath
{
    // One place to tune the replica's look: a restrained pale mint palette.
    internal static class HelOathGhostVisualSettings
    {

        // Change only these values to retune the replica's appearance.
        internal const float BodyOpacity = 0.36f;
        internal const float BodyRed = 0.14f;
        internal const float BodyGreen = 0.9f;
        internal const float BodyBlue = 0.7f;
        internal const float BodyGlowStrength = 0.5f;
        /// <summary>
        /// SetFade clamps this to 0..0.5. At 0.025 the body's alpha dips by at most 5%.
        /// </summary>
        internal const float BodyPulseAmount = 0.025f;
        /// <summary>
        /// Multiplies time inside the sine, so the pulse period is 2π / 1.2 ≈ 5.2 time units.
        /// </summary>
        internal const float BodyPulseSpeed = 1.2f;
        internal static readonly Color BodyTint = new Color(BodyRed, BodyGreen, BodyBlue, 1f);
        /// <summary>
        /// Color-by-float multiplication scales alpha too, so this gives (0.07, 0.45, 0.35, 0.5).
        /// SetFade scales it further by the fade amount.
        /// </summary>
        internal static readonly Color BodyEmission = BodyTint * BodyGlowStrength;
        internal const float AuraOpacity = 0.17f;
        internal const float AuraBrightness = 0.65f;
        internal const float AuraRed = 0.16f;
        internal const float AuraGreen = 0.95f;
        internal const float AuraBlue = 0.64f;
        internal const float AuraTipRed = 0.1f;
        internal const float AuraTipGreen = 0.65f;
        internal const float AuraTipBlue = 0.56f;
        /// <summary>
        /// Body color and tip color come from their channel constants with full alpha, computed
        /// once when the class is first used.
        /// </summary>
        internal static readonly Color AuraTint = new Color(AuraRed, AuraGreen, AuraBlue, 1f);
        internal static readonly Color AuraTipTint = new Color(AuraTipRed, AuraTipGreen, AuraTipBlue, 1f);
        internal const float AuraRiseSpeed = 0.5f;
        internal const float AuraLifetime = 3.2f;
        internal const float AuraWidth = 0.9f;
        internal const float AuraLength = 1f;
        internal const float AuraParticlesPerSecond = 16f;

        internal const float AuraEmitterRadius = 0.56f;
        internal const float AuraEmitterHeight = 2.2f;
        internal const float AuraEmitterCenterY = 0.85f;

        internal static readonly bool AuraEnabled = true;
        internal const float AuraGroundCenterY = -0.15f;
        internal const float AuraGroundHeight = 0.3f;
        internal const float AuraGroundRiseSpeed = 0.18f;
        internal const float AuraGroundOpacityMultiplier = 0.60f;
        internal const float AuraGroundRateMultiplier = 0.50f;
        internal const float AuraNoiseStrength = 0.12f;
        internal const float AuraNoiseFrequency = 0.35f;
        internal const float AuraNoiseScrollSpeed = 0.12f;
        internal const float AuraVeilOpacityMultiplier = 0.32f;
        internal const float AuraVeilRateMultiplier = 0.42f;
        internal const float AuraReleaseDuration = 6.0f;
        internal const float AuraReleaseHeight = 7.0f;
        internal const float AuraReleaseEmissionFraction = 0.45f;
        internal const float AuraReleaseFadeStart = 0.35f;
    }
}
