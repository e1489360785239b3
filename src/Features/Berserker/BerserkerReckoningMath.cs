/*
 * Computes Reckoning's bonus damage from debt with falling marginal rates, and the heal a hit
 * yields from its final damage and a life-steal fraction.
 */
using System;

namespace HaldorExpansion.Features.Berserker
{
    internal static class BerserkerReckoningMath
    {
        internal static float BonusDamage(double debt)
        {
            if (double.IsNaN(debt) || double.IsInfinity(debt) || debt <= 0d) return 0f;
            double remaining = debt, total = 0d;
            // The rates fall by band: the first 300 debt counts fully, then 0.45, 0.30 for the
            // next 400, and 0.15 after that. For example, 1200 debt gives 300 + 135 + 120 + 30 =
            // 585.
            total += Take(ref remaining, 300d) * 1.0;
            total += Take(ref remaining, 300d) * 0.45;
            total += Take(ref remaining, 400d) * 0.30;
            if (remaining > 0d) total += remaining * 0.15;
            if (double.IsNaN(total) || double.IsInfinity(total) || total <= 0d) return 0f;
            return total >= float.MaxValue ? float.MaxValue : (float)total;
        }
        internal static float HealAmount(float finalDamage, float lifeStealFraction)
        {
            if (!Finite(finalDamage) || finalDamage <= 0f || !Finite(lifeStealFraction)) return 0f;
            // A negative life-steal fraction counts as zero, and non-finite or non-positive damage
            // gives no heal.
            return Math.Max(0f, finalDamage * Math.Max(0f, lifeStealFraction));
        }
        /// <summary>
        /// Takes up to width from what remains and reduces it by the same amount, so the bands are
        /// consumed in order.
        /// </summary>
        private static double Take(ref double remaining, double width)
        { if (remaining <= 0d) return 0d; double value = Math.Min(remaining, width); remaining -= value; return value; }
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
