/*
 * The custom-trading.yml model and its reader. "sells" lists extra offers in Haldor's shop and
 * "buys" the price Haldor pays for one item, each as one block per item prefab name. The file has
 * the plain shape of trading.yml and is read by the same rules (two-space indent, no tabs, # comments,
 * quoted or identifier keys); a missing section is empty, each block needs a price, and other
 * fields keep the defaults below.
 */
using System;
using System.Collections.Generic;

namespace HaldorExpansion.Configuration
{
    /// <summary>What Haldor pays for one item of this prefab.</summary>
    internal class CustomBuySetting
    {
        /// <summary>
        /// The item prefab name, which is the same as the dictionary key.
        /// </summary>
        internal string Id;
        /// <summary>
        /// The default of 0 is never used as-is, because Parse requires every block to give a
        /// price.
        /// </summary>
        internal int Price;
        /// <summary>
        /// False hides the offer or turns off the buy price. It stays true unless the block says
        /// otherwise.
        /// </summary>
        internal bool Enabled = true;
    }

    /// <summary>An extra offer: Price is for the whole stack of Amount items.</summary>
    internal sealed class CustomTradeSetting : CustomBuySetting
    {
        /// <summary>
        /// Parse limits it to 1 through 10000.
        /// </summary>
        internal int Amount = 1;
        internal string RequiredKey = "";
        /// <summary>
        /// Kept as the text from the file. Parse does not check it against the category names
        /// listed in DefaultText.
        /// </summary>
        internal string Category = "Auto";
    }

    internal sealed class CustomTradingDocument
    {
        /// <summary>
        /// Keyed by prefab name with the default comparer, so "Wood" and "wood" are separate
        /// entries.
        /// </summary>
        internal readonly Dictionary<string, CustomTradeSetting> Sells = new Dictionary<string, CustomTradeSetting>();
        internal readonly Dictionary<string, CustomBuySetting> Buys = new Dictionary<string, CustomBuySetting>();

        /// <summary>Written when the file does not exist: no offers, one commented example.</summary>
        internal const string DefaultText =
            "# HaldorExpansion custom trading / Своя торговля. IDs are item prefab names.\n" +
            "# sells: extra items Haldor sells / Хальдор продаёт. price is for the WHOLE stack of amount items;\n" +
            "# amount 1..10000, capped to the item's maximum stack. Items in trading.yml are not allowed here.\n" +
            "# category: Auto, Equipment, Wood, Metals, Resources or Other (store tab; Auto = by item type).\n" +
            "# requiredGlobalKey: \"\" = always available. enabled: false hides the offer.\n" +
            "# buys: price Haldor pays for ONE item / Хальдор покупает за штуку. 0 or enabled: false = off.\n" +
            "# 2/4 spaces, no tabs. Example / Пример:\n" +
            "# sells:\n" +
            "#   Ruby:\n" +
            "#     price: 50\n" +
            "#     amount: 1\n" +
            "#     enabled: true\n" +
            "#     requiredGlobalKey: \"defeated_gdking\"\n" +
            "#     category: Other\n" +
            "# buys:\n" +
            "#   Wood:\n" +
            "#     price: 2\n" +
            "#     enabled: true\n" +
            "sells:\n" +
            "buys:\n";

        internal static CustomTradingDocument Parse(string text)
        {
            // Measures characters, not bytes: 256 * 1024 = 262144 characters.
            if (text.Length > 256 * 1024) throw new FormatException("Custom trading file exceeds 256 KiB.");
            var result = new CustomTradingDocument();
            // Holds "sells", "sells/Ruby" and "sells/Ruby/price" as each part is read. It catches
            // duplicates here and missing prices after the loop.
            var seen = new HashSet<string>();
            string section = null;
            CustomBuySetting item = null;
            int lineNumber = 0;
            // Removing carriage returns makes files with CRLF and LF line endings parse the same
            // way.
            foreach (string rawLine in text.Replace("\r", "").Split('\n'))
            {
                lineNumber++;
                try
                {
                    string line = TradingDocument.StripComment(rawLine).TrimEnd();
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // Checked after the blank test, so a line of only tabs is skipped as
                    // whitespace instead of rejected.
                    if (line.Contains("\t")) throw new FormatException("Use spaces, not tabs.");
                    int indent = line.Length - line.TrimStart().Length;
                    string body = line.Trim();
                    int colon = body.IndexOf(':');
                    // A missing colon gives -1 and a leading colon gives 0, and both mean no key.
                    if (colon < 1) throw new FormatException("Expected key: value.");
                    string name = body.Substring(0, colon).Trim(), value = body.Substring(colon + 1).Trim();
                    if (indent == 0)
                    {
                        if ((name != "sells" && name != "buys") || value != "") throw new FormatException("Expected sells: or buys:.");
                        if (!seen.Add(name)) throw new FormatException("Duplicate section.");
                        section = name;
                        // Clearing the item makes a field line directly under a section header
                        // fail the indentation check.
                        item = null;
                    }
                    else if (indent == 2 && section != null)
                    {
                        if (value != "") throw new FormatException("Item must be a mapping.");
                        if (!seen.Add(section + "/" + name)) throw new FormatException("Duplicate item.");
                        // The seen check above already caught duplicates, so Add here cannot hit
                        // an existing key.
                        if (section == "sells") { var offer = new CustomTradeSetting { Id = name }; result.Sells.Add(name, offer); item = offer; }
                        else { item = new CustomBuySetting { Id = name }; result.Buys.Add(name, item); }
                    }
                    else if (indent == 4 && item != null)
                    {
                        // Any field line after a repeated key throws. For example, a second price
                        // under the same item reports "Duplicate field.".
                        if (!seen.Add(section + "/" + item.Id + "/" + name)) throw new FormatException("Duplicate field.");
                        var offer = item as CustomTradeSetting;
                        if (name == "price") item.Price = TradingDocument.Number(value, 0, int.MaxValue);
                        else if (name == "enabled")
                        {
                            if (value != "true" && value != "false") throw new FormatException("Expected true or false.");
                            item.Enabled = value == "true";
                        }
                        else if (offer != null && name == "amount") offer.Amount = TradingDocument.Number(value, 1, 10000);
                        else if (offer != null && name == "requiredGlobalKey") offer.RequiredKey = TradingDocument.Unquote(value);
                        else if (offer != null && name == "category") offer.Category = TradingDocument.Unquote(value);
                        else throw new FormatException("Unknown field: " + name);
                    }
                    else throw new FormatException("Expected indentation of 0, 2 or 4 spaces.");
                }
                catch (FormatException ex) { throw new FormatException("custom-trading.yml line " + lineNumber + ": " + ex.Message); }
            }
            // Checked after all lines are read, because a price may appear anywhere inside its
            // block.
            foreach (string id in result.Sells.Keys)
                if (!seen.Contains("sells/" + id + "/price")) throw new FormatException("custom-trading.yml: missing sells/" + id + "/price");
            foreach (string id in result.Buys.Keys)
                if (!seen.Contains("buys/" + id + "/price")) throw new FormatException("custom-trading.yml: missing buys/" + id + "/price");
            return result;
        }
    }
}
