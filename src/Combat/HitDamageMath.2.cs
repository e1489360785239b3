/*
 * Adds every damage type of a hit into one total, floored at zero; a null hit counts as zero
 * damage.
 */
using UnityEngine;

namespace HaldorExpansion.Combat
{
    internal static class HitDamageMath
    {
        internal static float GetHitTotalDamage(HitData hit)
        {
            if (hit == null) return 0f;

            var d = hit.m_damage;
            return Mathf.Max(0f, d.m_damage + d.m_blunt + d.m_slash + d.m_pierce
                + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit);
        }
    }
}
