/*
 * Holds the fixed numbers for the spectral allies' summoning and behaviour rules.
 */
namespace HaldorExpansion.Features.HelOath;

internal static class HelOathGhostRules
{
    internal const int RequiredQuality = 10;
    internal const int Limit = 3;
    /// <summary>
    /// Written as 1f / 3f, this gives the nearest float to one third, about 0.3333, rather than the
    /// rounded 0.33 used below.
    /// </summary>
    internal const float SoulCostFraction = 1f / 3f;
    internal const float InactivitySeconds = 30f;
    internal const float SoulDecaySeconds = 10f;
    internal const float NormalDamageMultiplier = 0.33f;
    internal const float ActiveDamageMultiplier = 0.5f;
    internal const float ReactionMin = 0.15f;
    internal const float ReactionMax = 0.4f;
}
