/*
 * Holds the prices Haldor pays for items players sell, keyed by prefab name with ordinal matching.
 * Apply keeps only enabled entries that have an id and a positive price, and a later entry for the
 * same id replaces an earlier one.
 */
using System;
using System.Collections.Generic;
using HaldorExpansion.Configuration;
using UnityEngine;

namespace HaldorExpansion.Trading
{
    internal static class CustomBuyItems
    {
        private static readonly Dictionary<string, int> Prices = new Dictionary<string, int>(StringComparer.Ordinal);
        private static bool enabled = true;
        private static readonly HashSet<string> WarnedOverflow = new HashSet<string>(StringComparer.Ordinal);

        internal static bool HasOffers { get { return enabled && Prices.Count != 0; } }

        internal static void SetEnabled(bool value) { enabled = value; }

        internal static void Apply(CustomTradingDocument document)
        {
            Prices.Clear();
            WarnedOverflow.Clear();
            if (document == null) return;
            foreach (CustomBuySetting setting in document.Buys.Values)
            {
                if (setting.Enabled && !string.IsNullOrEmpty(setting.Id) && setting.Price > 0)
                    Prices[setting.Id] = setting.Price;
            }
        }

        /// <summary>
        /// Returns the unit price; count only checks the total. With a unit price of 1000 and a
        /// count of 3,000,000 the product exceeds int.MaxValue, so one warning per prefab is logged
        /// and true is returned with price still 0.
        /// </summary>
        internal static bool TryGetPrice(string prefabName, int count, out int price)
        {
            price = 0;
            if (!HasOffers || string.IsNullOrEmpty(prefabName) || count <= 0 || !Prices.TryGetValue(prefabName, out int unit)) return false;
            if ((long)unit * count > int.MaxValue)
            {
                if (WarnedOverflow.Add(prefabName))
                    HaldorExpansionPlugin.Log?.LogWarning("[Custom trading] Purchase price overflows int for " + prefabName + " x" + count + ". Reduce price or stack size.");
                return true;
            }
            price = unit;
            return true;
        }
    }
}
