/*
 * Models the trading configuration as two id-keyed maps of TradeSetting: items the player buys and
 * items sold back. It converts these to and from a restricted YAML-like text. Parse always starts
 * from a copy of a defaults document, so it can only change existing items. It records every
 * section, item and field path it sees; those paths drive both the completeness check and the key
 * signature built from them. Serialize writes every field of every item, so its output parses back
 * with complete set to true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace HaldorExpansion.Configuration
{
    internal sealed class TradeSetting
    {
        internal string Id;
        internal string Label;
        internal string Category;
        internal int Price;
        internal string RequiredKey = "";
        internal int Stack = 1;
        internal bool Enabled = true;
        /// <summary>
        /// All fields are strings, ints and bools, so a memberwise copy does not share mutable
        /// state with its source.
        /// </summary>
        internal TradeSetting Copy() { return (TradeSetting)MemberwiseClone(); }
    }

    internal sealed class TradingDocument
    {
        internal readonly Dictionary<string, TradeSetting> Shop = new Dictionary<string, TradeSetting>();
        internal readonly Dictionary<string, TradeSetting> Sell = new Dictionary<string, TradeSetting>();

        /// <summary>
        /// Each setting is copied too, so edits to the result never reach this document.
        /// </summary>
        internal TradingDocument Copy()
        {
            var result = new TradingDocument();
            foreach (KeyValuePair<string, TradeSetting> entry in Shop) result.Shop.Add(entry.Key, entry.Value.Copy());
            foreach (KeyValuePair<string, TradeSetting> entry in Sell) result.Sell.Add(entry.Key, entry.Value.Copy());
            return result;
        }

        internal static TradingDocument Parse(string text, TradingDocument defaults, bool complete = true,
            ISet<string> keys = null)
        {
            // The limit counts characters, not bytes.
            if (text == null || text.Length > 256 * 1024) throw new FormatException("Trading file exceeds 256 KiB.");
            // Because parsing works on a copy of the defaults, fields omitted from the text keep
            // their default values when complete is false.
            TradingDocument result = defaults.Copy();
            // Holds paths such as "shop", "shop/Iron" and "shop/Iron/price"; a failed Add of an
            // existing path is how duplicates are detected.
            var seen = new HashSet<string>();
            string section = null, item = null;
            int lineNumber = 0;
            foreach (string rawLine in text.Replace("\r", "").Split('\n'))
            {
                lineNumber++;
                try
                {
                    string line = StripComment(rawLine).TrimEnd();
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    if (line.Contains("\t")) throw new FormatException("Use spaces, not tabs.");
                    // Indentation is measured after comment stripping and trimming the end, so "
                    // price: 5" has indent 4.
                    int indent = line.Length - line.TrimStart().Length;
                    string body = line.Trim(), name, value;
                    int colon = body.IndexOf(':');
                    // An index below 1 also rejects a line that starts with ':', since the name
                    // would be empty.
                    if (colon < 1) throw new FormatException("Expected key: value.");
                    name = body.Substring(0, colon).Trim();
                    value = body.Substring(colon + 1).Trim();
                    if (indent == 0)
                    {
                        // A section header must have an empty value. Resetting item stops fields
                        // from attaching to an item of the previous section.
                        if ((name != "shop" && name != "sell") || value != "") throw new FormatException("Expected shop: or sell:.");
                        section = name;
                        item = null;
                        if (!seen.Add(section)) throw new FormatException("Duplicate section.");
                    }
                    else if (indent == 2 && section != null)
                    {
                        // An item line is accepted only after a section header; without one it
                        // falls through to the indentation error.
                        if (value != "") throw new FormatException("Item must be a mapping.");
                        item = name;
                        // Unknown ids are rejected because the result can only hold ids already
                        // present in the defaults.
                        if ((section == "shop" ? result.Shop : result.Sell).ContainsKey(item) == false)
                            throw new FormatException("Unknown item ID: " + item);
                        if (!seen.Add(section + "/" + item)) throw new FormatException("Duplicate item.");
                    }
                    else if (indent == 4 && section != null && item != null)
                    {
                        // The path is recorded before its value is checked, so a repeated field is
                        // reported as a duplicate even if its value is invalid.
                        if (!seen.Add(section + "/" + item + "/" + name)) throw new FormatException("Duplicate field.");
                        TradeSetting setting = (section == "shop" ? result.Shop : result.Sell)[item];
                        // price is valid in both sections. stack, enabled and requiredGlobalKey
                        // are valid only under shop, so "stack" under sell reports an unknown
                        // field.
                        if (name == "price") setting.Price = Number(value, 0, int.MaxValue);
                        else if (section == "shop" && name == "stack") setting.Stack = Number(value, 0, 10000);
                        else if (section == "shop" && name == "enabled")
                        {
                            if (value != "true" && value != "false") throw new FormatException("Expected true or false.");
                            setting.Enabled = value == "true";
                        }
                        else if (section == "shop" && name == "requiredGlobalKey") setting.RequiredKey = Unquote(value);
                        else throw new FormatException("Unknown field: " + name);
                    }
                    else throw new FormatException("Expected indentation of 0, 2 or 4 spaces.");
                }
                catch (FormatException ex) { throw new FormatException("trading.yml line " + lineNumber + ": " + ex.Message); }
            }
            // Both sections are required, even if one of them lists no items.
            if (!seen.Contains("shop") || !seen.Contains("sell")) throw new FormatException("Both shop: and sell: sections are required.");
            // With complete set, every field of every default item must appear: four fields per
            // shop item and only price per sell item.
            if (complete)
                foreach (string parent in new[] { "shop", "sell" })
                    foreach (string id in (parent == "shop" ? defaults.Shop : defaults.Sell).Keys)
                        foreach (string field in parent == "shop"
                            ? new[] { "price", "enabled", "stack", "requiredGlobalKey" }
                            : new[] { "price" })
                            if (!seen.Contains(parent + "/" + id + "/" + field))
                                throw new FormatException("Incomplete trading file: missing " + parent + "/" + id + "/" + field);
            // The caller receives every seen path, including section and item paths;
            // ConfigSchema.TradingSignature hashes this set.
            if (keys != null) keys.UnionWith(seen);
            return result;
        }

        internal static int Number(string value, int min, int max)
        {
            int result;
            // NumberStyles.None rejects signs, spaces and separators, so "-1", "+1" and "1,000"
            // fail, as does anything too large for int. Against a maximum of 10000, "10001" also
            // fails.
            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result) || result < min || result > max)
                throw new FormatException("Expected integer " + min + ".." + max + ".");
            return result;
        }

        internal static string StripComment(string value)
        {
            // escaped is set only inside quotes, so a backslash outside quotes has no effect.
            bool quoted = false, escaped = false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (escaped) { escaped = false; continue; }
                if (quoted && c == '\\') { escaped = true; continue; }
                if (c == '"') quoted = !quoted;
                // Cuts at the first '#' outside quotes. In requiredGlobalKey: "a#b" # note, only
                // the '#' after the closing quote starts the comment.
                if (!quoted && c == '#') return value.Substring(0, i);
            }
            if (quoted) throw new FormatException("Unclosed quote.");
            return value;
        }

        internal static string Unquote(string value)
        {
            if (value.StartsWith("\""))
            {
                // A lone '"' both starts and ends with a quote, so the length check rejects it as
                // unclosed.
                if (!value.EndsWith("\"") || value.Length < 2) throw new FormatException("Unclosed quote.");
                StringBuilder result = new StringBuilder();
                for (int i = 1; i < value.Length - 1; i++)
                {
                    char c = value[i];
                    // Only \\ and \" are accepted, and a backslash cannot be the last character
                    // before the closing quote. For example, "a\"b" unquotes to a"b.
                    if (c == '\\') { if (++i >= value.Length - 1 || (value[i] != '\\' && value[i] != '"')) throw new FormatException("Unsupported string escape."); c = value[i]; }
                    else if (c == '"') throw new FormatException("Unexpected quote.");
                    result.Append(c);
                }
                return result.ToString();
            }
            // Unquoted values may contain only letters, digits, '_' and '-'. An empty value passes
            // and yields an empty key.
            foreach (char c in value) if (!char.IsLetterOrDigit(c) && c != '_' && c != '-') throw new FormatException("Quote non-identifier global keys.");
            return value;
        }

        /// <summary>
        /// Backslashes are escaped before quotes so the added quote escapes are not doubled;
        /// Unquote reverses this.
        /// </summary>
        private static string Quote(string value) { return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        internal string Serialize()
        {
            StringBuilder result = new StringBuilder();
            result.AppendLine("# HaldorExpansion trading / Торговля. Server controls multiplayer / В сети настройки сервера.");
            result.AppendLine("# shop: игрок покупает / player buys. Price is for the WHOLE stack / Цена за ВСЮ пачку.");
            result.AppendLine("# enabled: false hides shop item. price: 0 means FREE in shop; disables selling in sell.");
            result.AppendLine("# stack: 0 = prefab maximum stack / максимальный стак. Otherwise 1..10000, capped to prefab maximum / не больше максимума предмета.");
            result.AppendLine("# requiredGlobalKey: \"\" = always available / доступен сразу.");
            result.AppendLine("# Boss keys: defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon,");
            result.AppendLine("# defeated_goblinking, defeated_queen, defeated_fader, defeated_frozenking.");
            result.AppendLine("# Edit values, keep IDs. Known items only. 2/4 spaces, no tabs, aliases or YAML tags.");
            result.AppendLine("# Меняйте значения, сохраняйте ID. Только перечисленные предметы. Отступы 2/4 пробела.");
            foreach (string parent in new[] { "shop", "sell" })
            {
                result.AppendLine(parent + ":");
                foreach (TradeSetting setting in (parent == "shop" ? Shop : Sell).Values)
                {
                    // Each item is preceded by a comment with its category and label, which Parse
                    // strips and ignores.
                    result.AppendLine("  # " + setting.Category + " — " + setting.Label);
                    result.AppendLine("  " + setting.Id + ":");
                    result.AppendLine("    price: " + setting.Price.ToString(CultureInfo.InvariantCulture));
                    if (parent == "shop")
                    {
                        result.AppendLine("    enabled: " + (setting.Enabled ? "true" : "false"));
                        result.AppendLine("    stack: " + setting.Stack.ToString(CultureInfo.InvariantCulture));
                        result.AppendLine("    requiredGlobalKey: " + Quote(setting.RequiredKey));
                    }
                }
            }
            return result.ToString();
        }
    }
}
