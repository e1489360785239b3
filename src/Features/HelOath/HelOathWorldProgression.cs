/*
 * Scales required damage by a multiplier taken from the world's global keys, using 1.25 when there
 * is no zone system or the lookup throws.
 */
using UnityEngine;

namespace HaldorExpansion.Features.HelOath;

internal static class HelOathWorldProgression
{
    internal static float CurrentMultiplier
    {
        get
        {
            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null) return 1.25f;
            try
            {
                // The lambda lets the math class query whichever global keys it needs.
                return HelOathProgressionMath.ResolveMultiplier((key) => zone.GetGlobalKey(key));
            }
            catch
            {
                return 1.25f;
            }
        }
    }

    internal static float ScaleRequiredDamage(float baseDamage)
    {
        return HelOathProgressionMath.ScaleRequiredDamage(baseDamage, CurrentMultiplier);
    }
}
