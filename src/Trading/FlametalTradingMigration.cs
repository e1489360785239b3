/*
 * Migrates trading files that still list a shop item under its older id to the id the catalog now
 * uses. It follows the same three steps as the other trading migration: detect the old id in raw
 * text, parse against defaults renamed back to it, then map the parsed settings onto the current
 * catalog.
 */
using System;
using HaldorExpansion.Configuration;

namespace HaldorExpansion.Trading
{
    internal static class FlametalTradingMigration
    {
        private const string OldId = "Flametal", NewId = "FlametalNew";

        internal static bool NeedsUpgrade(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string parent = null;
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                // Cutting at the first '#' ignores quoting. That is enough here because only bare
                // key lines with an empty value are examined.
                string line = raw.Split('#')[0].TrimEnd();
                int indent = line.Length - line.TrimStart().Length;
                string body = line.Trim();
                int colon = body.IndexOf(':');
                if (colon < 1 || body.Substring(colon + 1).Trim().Length != 0) continue;
                string name = body.Substring(0, colon).Trim();
                // Unlike the Berserker check, this one tracks sections and reacts to the old id
                // only under shop.
                if (indent == 0 && (name == "shop" || name == "sell")) parent = name;
                else if (parent == "shop" && indent == 2 && name == OldId) return true;
            }
            return false;
        }

        internal static TradingDocument LegacyDefaults(TradingDocument current)
        {
            TradingDocument result = current.Copy();
            TradeSetting setting;
            // The catalog entry must exist; without it no legacy defaults can be built and
            // migration stops with an error.
            if (!result.Shop.TryGetValue(NewId, out setting)) throw new FormatException("Missing FlametalNew catalog entry for migration.");
            result.Shop.Remove(NewId);
            setting.Id = OldId;
            result.Shop.Add(OldId, setting);
            return result;
        }

        internal static TradingDocument Upgrade(TradingDocument previous, TradingDocument current)
        {
            TradingDocument result = current.Copy();
            foreach (var entry in previous.Shop)
            {
                string id = entry.Key == OldId ? NewId : entry.Key;
                // Both shop and sell ids from the previous file must exist in the current catalog;
                // only the single old shop id is renamed.
                if (!result.Shop.ContainsKey(id)) throw new FormatException("Unknown shop item during Flametal migration: " + entry.Key);
                TradeSetting copy = entry.Value.Copy();
                copy.Id = id;
                result.Shop[id] = copy;
            }
            foreach (var entry in previous.Sell)
            {
                if (!result.Sell.ContainsKey(entry.Key)) throw new FormatException("Unknown sell item during Flametal migration: " + entry.Key);
                result.Sell[entry.Key] = entry.Value.Copy();
            }
            return result;
        }
    }
}
