/*
 * World-progress scaling of the soul charge: every defeated boss of the eight boss keys adds 0.125
 * to a multiplier of 0.25, so a fresh world needs a quarter of the configured damage and a world
 * past the last boss needs 1.25 times it, the value used when the world is unknown.
 */
using System;

namespace HaldorExpansion.Features.HelOath;

internal static class HelOathProgressionMath
{
    private static readonly string[] BossKeys =
    {
        "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
        "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking"
    };

    internal static float ResolveMultiplier(Func<string, bool> hasKey)
    {
        float multiplier = 0.25f;
        foreach (string key in BossKeys)
            if (hasKey(key)) multiplier += 0.125f;
        return multiplier;
    }

    internal static float ScaleRequiredDamage(float baseDamage, float multiplier) => baseDamage * multiplier;
}
