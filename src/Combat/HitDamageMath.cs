/*
 * Adds up a hit's per-type damage values into one number.
 */
using UnityEngine;
namespace HaldorExpansion.Combat {
/// <summary>
/// Damage-type summing helpers.
/// </summary>
internal static class HitDamageMath {
    /// <summary>
    /// Sum of all scalar damage fields of a hit, never below zero.
    /// </summary>
    internal static float GetHitTotalDamage(HitData hit) {
        if (hit == null) return 0f;
        var damage = hit.m_damage;
        // Negative entries offset the others before the clamp: slash 10 with fire -15 gives 0.
        return Mathf.Max(0f, damage.m_damage + damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_fire + damage.m_frost + damage.m_lightning + damage.m_poison + damage.m_spirit);
    }
}}
