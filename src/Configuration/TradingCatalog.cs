/*
 * Holds the trading catalog. Registration through Shop and Sell builds a default TradingDocument
 * alongside the config entries for each price and global key. FromEntries rebuilds a document from
 * those entries, and Apply makes a document current and pushes its values back into them. The
 * static Current document then answers per-item availability and stack-size queries.
 * TradingEditorSettings binds one config entry per editable field of a document for a settings UI.
 * It forwards user edits to the runtime and rewrites the entries when the displayed document
 * changes, guarding against its own writes coming back as edits.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HaldorExpansion.Trading;

namespace HaldorExpansion.Configuration
{
    internal static class TradingCatalog
    {
        /// <summary>
        /// Filled only by Shop and Sell. Prices and Keys are indexed by the ids registered here, so
        /// every document later passed to Apply or Refresh must use the same ids.
        /// </summary>
        internal static readonly TradingDocument Defaults = new TradingDocument();
        private static readonly Dictionary<string, ConfigEntry<int>> Prices =
            new Dictionary<string, ConfigEntry<int>>();
        private static readonly Dictionary<string, ConfigEntry<string>> Keys =
            new Dictionary<string, ConfigEntry<string>>();
        /// <summary>
        /// Null until Apply runs; Enabled and Stack treat null as "no overrides".
        /// </summary>
        internal static TradingDocument Current;

        internal static void Shop(string id, string label, string category, ConfigEntry<int> price, ConfigEntry<string> key)
        {
            // Dictionary.Add makes a second registration of the same id throw. Shop and sell
            // prices share one dictionary, kept apart by the "shop/" and "sell/" prefixes.
            Prices.Add("shop/" + id, price);
            Keys.Add(id, key);
            int stack = 1;
            // A stack of 0 means the prefab's whole stack. The listed ids always default to 0. Any
            // other id defaults to 1 only when it is an idol or in the custom-items category, and
            // to 0 otherwise.
            switch (id)
            {
                case "Iron": case "Gold": case "Eitr": case "Copper": case "Silver": case "Tin": case "Sap":
                case "FlametalNew": case "Feathers": case "Softtissue": stack = 0; break;
                default: if (category != "Shop Progression - Custom Items" && !HaldorIdolCatalog.IsIdol(id)) stack = 0; break;
            }
            // Idols are filed under their own category whatever category was passed in, and an
            // idol label takes precedence over the generic item label.
            Defaults.Shop.Add(id, new TradeSetting
            {
                Id = id,
                Label = HaldorIdolCatalog.Label(id) ?? ItemNames.Label(label),
                Category = HaldorIdolCatalog.IsIdol(id) ? "Shop Progression - Idols" : category,
                Price = price.Value,
                RequiredKey = key.Value,
                Stack = stack
            });
        }

        internal static void Sell(string id, string label, string category, ConfigEntry<int> price)
        {
            Prices.Add("sell/" + id, price);
            Defaults.Sell.Add(id, new TradeSetting { Id = id, Label = label, Category = category, Price = price.Value });
        }

        internal static TradingDocument FromEntries()
        {
            // Enabled and Stack have no config entries here, so they keep the values from
            // Defaults; only price and required key come from the entries.
            TradingDocument result = Defaults.Copy();
            foreach (TradeSetting setting in result.Shop.Values)
            {
                // Negative prices are clamped, so an entry of -5 yields 0. The key is trimmed of
                // surrounding whitespace.
                setting.Price = Math.Max(0, Prices["shop/" + setting.Id].Value);
                setting.RequiredKey = Keys[setting.Id].Value.Trim();
            }
            foreach (TradeSetting setting in result.Sell.Values) setting.Price = Math.Max(0, Prices["sell/" + setting.Id].Value);
            return result;
        }

        internal static void Apply(TradingDocument document)
        {
            // The document is kept by reference, not copied, so later changes to it show through
            // Current. The lookups below throw KeyNotFoundException for any id not registered
            // through Shop or Sell.
            Current = document;
            foreach (TradeSetting setting in document.Shop.Values)
            {
                Prices["shop/" + setting.Id].Value = setting.Price;
                Keys[setting.Id].Value = setting.RequiredKey;
            }
            foreach (TradeSetting setting in document.Sell.Values) Prices["sell/" + setting.Id].Value = setting.Price;
            ConfigurationRuntime.RequestTradeRefresh();
        }

        internal static bool Enabled(string id)
        {
            // With no current document, or an id it does not contain, the item counts as enabled.
            return Current == null || !Current.Shop.ContainsKey(id) || Current.Shop[id].Enabled;
        }

        internal static int Stack(string id, int fallback, int maxStack)
        {
            // Idols are always sold one at a time, whatever stack is stored.
            if (HaldorIdolCatalog.IsIdol(id)) return 1;
            TradeSetting setting;
            if (Current == null || !Current.Shop.TryGetValue(id, out setting)) return fallback;
            // A stored 0 means the prefab maximum; any other value is capped to it, and a maximum
            // below 1 counts as 1. For example, Stack 50 with maxStack 20 gives 20, and Stack 0
            // with maxStack 0 gives 1.
            return setting.Stack == 0 ? Math.Max(1, maxStack) : Math.Min(setting.Stack, Math.Max(1, maxStack));
        }
    }

    /// <summary>
    /// Exposes every editable field of a TradingDocument as a bound config entry so it can be
    /// edited in a settings UI.
    /// </summary>
    internal sealed class TradingEditorSettings
    {
        private readonly ConfigurationRuntime runtime;
        private readonly List<Field> fields = new List<Field>();
        /// <summary>
        /// Reverse lookup from a bound entry to its field, used both for display names and for
        /// routing change events.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, Field> byEntry = new Dictionary<ConfigEntryBase, Field>();
        private TradingDocument displayed;
        /// <summary>
        /// True while Refresh writes entries, so the change events those writes raise are not sent
        /// back as user edits.
        /// </summary>
        private bool refreshing;

        internal TradingEditorSettings(ConfigurationRuntime owner, ConfigFile config, TradingDocument document)
        {
            runtime = owner;
            foreach (TradeSetting setting in document.Shop.Values)
            {
                // The section drops the "Shop Progression - " prefix, so category "Shop
                // Progression - Idols" becomes "Trading - Buy - Idols".
                string section = "Trading - Buy - " + setting.Category.Replace("Shop Progression - ", "");
                bool idol = HaldorIdolCatalog.IsIdol(setting.Id);
                Add(section, setting.Id + " Price", setting.Price, (idol ? "Price for ONE idol / Цена за ОДИН идол. " : "Price for the WHOLE stack / Цена за всю пачку. ") + setting.Label, "shop", setting.Id, "price", new AcceptableValueRange<int>(0, int.MaxValue), config, setting.Label);
                Add(section, setting.Id + " Enabled", setting.Enabled, "Show item in Haldor's shop. " + setting.Label, "shop", setting.Id, "enabled", null, config, setting.Label);
                // Idols get no stack entry because TradingCatalog.Stack always reports 1 for them.
                if (!idol) Add(section, setting.Id + " Stack", setting.Stack, "0 = item's maximum stack, otherwise 1..10000 (capped to the prefab maximum). " + setting.Label, "shop", setting.Id, "stack", new AcceptableValueRange<int>(0, 10000), config, setting.Label);
                Add(section, setting.Id + " RequiredGlobalKey", setting.RequiredKey, "World global key required for this item. Empty = always available. " + setting.Label, "shop", setting.Id, "requiredGlobalKey", null, config, setting.Label);
            }
            foreach (TradeSetting setting in document.Sell.Values)
                Add("Trading - Sell - " + setting.Category, setting.Id + " Price", setting.Price, "Coins Haldor pays for this item; 0 disables selling. " + setting.Label, "sell", setting.Id, "price", new AcceptableValueRange<int>(0, int.MaxValue), config);
            // Recorded so a later Refresh with the same document instance is skipped.
            displayed = document;
            config.SettingChanged += OnSettingChanged;
        }

        internal IEnumerable<ConfigEntryBase> Entries
        {
            get { foreach (Field field in fields) yield return field.Entry; }
        }

        private void Add<T>(string section, string key, T value, string description,
            string group, string id, string name, AcceptableValueBase acceptable,
            ConfigFile config, string label = null)
        {
            // Bind returns a value already saved in the config file when there is one, so the
            // document value acts only as the default.
            ConfigEntry<T> entry = config.Bind(section, key, value, new ConfigDescription(description, acceptable));
            Field field = new Field { Group = group, Id = id, Name = name, Entry = entry,
                DisplayLabel = section == "Trading - Buy - Custom Items" || section == "Trading - Buy - Idols" ? label : null };
            fields.Add(field);
            byEntry.Add(entry, field);
        }

        internal string GetDisplayName(ConfigEntryBase entry, bool russian)
        {
            Field field;
            if (!byEntry.TryGetValue(entry, out field) || string.IsNullOrEmpty(field.DisplayLabel)) return null;
            string label = field.DisplayLabel;
            int separator = label.IndexOf(" / ", StringComparison.Ordinal);
            // A bilingual label is split at its first " / ": the part before is used for Russian,
            // the part after otherwise. For example, label "A / B" with russian false on a price
            // field gives "B — Price". A label without the separator is used whole.
            if (separator >= 0) label = russian ? label.Substring(0, separator) : label.Substring(separator + 3);
            string property = field.Name == "price" ? (russian ? "Цена" : "Price")
                : field.Name == "enabled" ? (russian ? "Доступен" : "Enabled")
                : field.Name == "stack" ? (russian ? "Количество" : "Stack")
                : field.Name == "requiredGlobalKey" ? (russian ? "Условие открытия" : "Required Key") : null;
            return property == null ? null : label + " — " + property;
        }

        private void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            Field field;
            if (refreshing || !byEntry.TryGetValue(e.ChangedSetting, out field)) return;
            // When the runtime rejects the edit, a forced refresh from the current document
            // rewrites the entry with the value in effect, undoing the change in the UI.
            if (!runtime.TryEditTrading(field.Group, field.Id, field.Name, field.Entry.BoxedValue))
                Refresh(TradingCatalog.Current, true);
        }

        internal void Refresh(TradingDocument document, bool force = false)
        {
            // Forcing matters after a rejected edit. In that case the displayed instance may still
            // be Current, but the entry no longer matches it.
            if (document == null || (!force && ReferenceEquals(displayed, document))) return;
            refreshing = true;
            try
            {
                foreach (Field field in fields)
                {
                    // Every bound id must exist in the document or the indexer throws; the finally
                    // block still clears the flag.
                    TradeSetting setting = field.Group == "shop" ? document.Shop[field.Id] : document.Sell[field.Id];
                    object value = field.Name == "price" ? setting.Price
                        : field.Name == "enabled" ? (object)setting.Enabled
                        : field.Name == "stack" ? (object)setting.Stack : setting.RequiredKey;
                    // Only differing values are written, so unchanged entries raise no change
                    // events.
                    if (!Equals(field.Entry.BoxedValue, value)) field.Entry.BoxedValue = value;
                }
                displayed = document;
            }
            finally { refreshing = false; }
        }

        private sealed class Field { internal string Group, Id, Name, DisplayLabel; internal ConfigEntryBase Entry; }
    }
}
