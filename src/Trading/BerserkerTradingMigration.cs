/*
 * Carries trading settings from files that still use three older shop item ids over to the current
 * ids. NeedsUpgrade spots an old id in the raw text. LegacyDefaults supplies defaults renamed to
 * the old ids so such a file can pass Parse's known-id check. Upgrade then maps the parsed
 * settings onto the current catalog under the new ids.
 */
using System;
using System.Collections.Generic;
using HaldorExpansion.Configuration;

namespace HaldorExpansion.Trading
{
    internal static class BerserkerTradingMigration
    {
        /// <summary>
        /// Keys are the old ids as they appear in existing files; values are the current catalog
        /// ids.
        /// </summary>
        private static readonly Dictionary<string, string> LegacyIds = new Dictionary<string, string>
        {
            { "BattleaxeBerserker", "valrator_he_berserker_axe" },
            { "CapeBerserker", "valrator_he_berserker_cloak" },
            { "HelmetBerserker", "valrator_he_berserker_helmet" }
        };

        internal static bool NeedsUpgrade(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (string raw in text.Replace("\r", "").Split('\n'))
                if (raw.StartsWith("  ", StringComparison.Ordinal) && !raw.StartsWith("    ", StringComparison.Ordinal))
                {
                    // A match needs exactly two spaces of indent and the bare id followed by ':',
                    // so a line with a trailing comment is not matched. The check does not look at
                    // which section the line is in.
                    string key = raw.Trim();
                    if (key.EndsWith(":", StringComparison.Ordinal) && LegacyIds.ContainsKey(key.Substring(0, key.Length - 1)))
                        return true;
                }
            return false;
        }

        internal static TradingDocument LegacyDefaults(TradingDocument current)
        {
            // Mappings whose new id is missing from the catalog are skipped rather than reported.
            TradingDocument result = current.Copy();
            foreach (KeyValuePair<string, string> mapping in LegacyIds)
            {
                TradeSetting setting;
                if (result.Shop.TryGetValue(mapping.Value, out setting))
                {
                    result.Shop.Remove(mapping.Value);
                    setting.Id = mapping.Key;
                    result.Shop.Add(mapping.Key, setting);
                }
            }
            return result;
        }

        internal static TradingDocument Upgrade(TradingDocument previous, TradingDocument current)
        {
            TradingDocument result = current.Copy();
            foreach (KeyValuePair<string, TradeSetting> entry in previous.Shop)
            {
                string id;
                if (!LegacyIds.TryGetValue(entry.Key, out id)) id = entry.Key;
                // Every previous shop id, after mapping, must already exist in the current
                // catalog.
                if (!result.Shop.ContainsKey(id)) throw new FormatException("Unknown trading item during Berserker migration: " + entry.Key);
                TradeSetting copy = entry.Value.Copy();
                copy.Id = id;
                result.Shop[id] = copy;
            }
            // Sell entries are copied by key without that check; the indexer adds any key the
            // current catalog lacks.
            foreach (KeyValuePair<string, TradeSetting> entry in previous.Sell) result.Sell[entry.Key] = entry.Value.Copy();
            return result;
        }
    }
}
