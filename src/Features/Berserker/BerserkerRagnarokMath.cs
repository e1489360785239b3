/*
 * Maps a debt amount to the size of the Ragnarok meteor strike. One progress value rises linearly
 * from 0 at 500 debt to 1 at 1500 debt. It drives meteor count, impact spread radius and explosion
 * radius linearly, and the damage multiplier quadratically. PerMeteorDamage splits the total
 * damage evenly across the meteors.
 */
using System;

namespace HaldorExpansion.Features.Berserker
{
    internal static class BerserkerRagnarokMath
    {
        internal const double DebtPerVisualStack = 100d;
        internal const double MinimumDebt = 500d;
        private const double MinimumDamageMultiplier = 2.75d;
        private const double MaximumDamageMultiplier = 7.2875d;
        internal const int MinimumMeteorCount = 12;
        internal const int MaximumMeteorCount = 30;
        internal const float MinimumMeteorImpactRadius = 7f;
        internal const float MaximumMeteorImpactRadius = 11f;
        internal const float MinimumMeteorExplosionRadius = 5f;
        internal const float MaximumMeteorExplosionRadius = 7f;

        /// <summary>
        /// Converts debt to a 0..1 value: debt/100 gives visual stacks, and stacks 5 through 15 map
        /// onto the range. Example: 1000 debt is 10 stacks, and (10 - 5) / 10 = 0.5. NaN or
        /// infinite debt counts as 0.
        /// </summary>
        private static double Progress(double debt)
        {
            if (double.IsNaN(debt) || double.IsInfinity(debt)) return 0d;
            return Math.Max(0d, Math.Min(1d, (debt / DebtPerVisualStack - 5d) / 10d));
        }
        internal static int MeteorCount(double debt)
        {
            double progress = Progress(debt);
            // Example: 750 debt gives progress 0.25, and 12 + 18 × 0.25 = 16.5, which rounds away
            // from zero to 17 meteors.
            return (int)Math.Round(MinimumMeteorCount + (MaximumMeteorCount - MinimumMeteorCount) * progress,
                MidpointRounding.AwayFromZero);
        }
        internal static float MeteorImpactRadius(double debt)
        {
            double progress = Progress(debt);
            return (float)(MinimumMeteorImpactRadius +
                (MaximumMeteorImpactRadius - MinimumMeteorImpactRadius) * progress);
        }
        internal static float MeteorExplosionRadius(double debt)
        {
            double progress = Progress(debt);
            return (float)(MinimumMeteorExplosionRadius +
                (MaximumMeteorExplosionRadius - MinimumMeteorExplosionRadius) * progress);
        }
        private static double DamageMultiplier(double debt)
        {
            double progress = Progress(debt);
            // The multiplier grows with the square of progress: 2.75 at progress 0 and 7.2875 at
            // 1. At 1000 debt it is 2.75 + 4.5375 × 0.25 = 3.884375.
            return MinimumDamageMultiplier +
                (MaximumDamageMultiplier - MinimumDamageMultiplier) * progress * progress;
        }
        internal static float TotalDamage(double debt)
        {
            // Below 500 debt there is no strike damage, so PerMeteorDamage also returns 0 there.
            if (double.IsNaN(debt) || double.IsInfinity(debt) || debt < MinimumDebt) return 0f;
            double stack = debt / DebtPerVisualStack;
            double reckoning = Math.Max(0d, Math.Min(10d, stack - 5d));
            // At 1000 debt, reckoning is 5 and the base is 800 + 875 + 625 = 2300. Times 3.884375
            // that is about 8934 in total, or about 425 for each of 21 meteors.
            double total = 800d + 175d * reckoning + 25d * reckoning * reckoning;
            // Beyond 15 stacks (1500 debt) reckoning stays at 10, so each further stack adds a
            // flat 250 before the multiplier.
            if (stack > 15d) total += (stack - 15d) * 250d;
            total *= DamageMultiplier(debt);
            if (double.IsNaN(total) || double.IsInfinity(total) || total <= 0d) return 0f;
            // Totals too large for a float are clamped to float.MaxValue instead of becoming
            // infinity.
            return total >= float.MaxValue ? float.MaxValue : (float)total;
        }
        internal static float PerMeteorDamage(double debt)
        {
            int count = MeteorCount(debt);
            return count > 0 ? TotalDamage(debt) / count : 0f;
        }
    }
}
