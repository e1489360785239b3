/*
 * Holds a fixed table of upgrade idols with their prices, and answers membership and label queries
 * by prefab name. Each Entry pairs a prefab id with an English name and a "Russian / English"
 * display label that is built once in its constructor. Ids is a set built from Items when the type
 * initializes, so IsIdol is an exact-case hashed lookup. Label instead scans Items in order, and
 * both return a negative result (false or null) for an unknown or null name.
 */
using System;
using System.Collections.Generic;

namespace HaldorExpansion.Trading
{
    /// <summary>Valheim upgrader idols sold in the Haldor trade board.</summary>
    internal static class HaldorIdolCatalog
    {
        /// <summary>Custom Haldor idol.</summary>
        internal const string CustomId = "valrator_he_idol";

        /// <summary>Adamantine upgrade idol.</summary>
        internal const string AdamantineId = "valrator_he_adamantine_idol";
        internal const int AdamantineBuyPrice = 4000;
        internal const int AdamantineSellPrice = 2500;

        internal const int BuyPrice = 1000;
        internal const int SellPrice = 300;

        internal sealed class Entry
        {
            internal readonly string Id;
            internal readonly string Name;
            internal readonly string DisplayLabel;

            internal Entry(string id, string englishName, string russianName)
            {
                Id = id;
                Name = englishName;
                // Example: ("Upgrader1Weapon", "Bronze Battle Idol", "Бронзовый идол битвы") gives
                // DisplayLabel "Бронзовый идол битвы / Bronze Battle Idol", while Name keeps only
                // the English text.
                DisplayLabel = russianName + " / " + englishName;
            }
        }

        /// <summary>
        /// Ordered as Weapon/Armor pairs from tier 0 to 7, then the two custom idols; if an id were
        /// repeated, Label would return the first entry and the id set would keep a single copy.
        /// </summary>
        internal static readonly Entry[] Items =
        {
            new Entry("Upgrader0Weapon", "Wooden Battle Idol", "Деревянный идол битвы"),
            new Entry("Upgrader0Armor", "Wooden Protection Idol", "Деревянный идол защиты"),
            new Entry("Upgrader1Weapon", "Bronze Battle Idol", "Бронзовый идол битвы"),
            new Entry("Upgrader1Armor", "Bronze Protection Idol", "Бронзовый идол защиты"),
            new Entry("Upgrader2Weapon", "Iron Battle Idol", "Железный идол битвы"),
            new Entry("Upgrader2Armor", "Iron Protection Idol", "Железный идол защиты"),
            new Entry("Upgrader3Weapon", "Silver Battle Idol", "Серебряный идол битвы"),
            new Entry("Upgrader3Armor", "Silver Protection Idol", "Серебряный идол защиты"),
            new Entry("Upgrader4Weapon", "Black Metal Battle Idol", "Идол битвы из чёрного металла"),
            new Entry("Upgrader4Armor", "Black Metal Protection Idol", "Идол защиты из чёрного металла"),
            new Entry("Upgrader5Weapon", "Black Marble Battle Idol", "Идол битвы из чёрного мрамора"),
            new Entry("Upgrader5Armor", "Black Marble Protection Idol", "Идол защиты из чёрного мрамора"),
            new Entry("Upgrader6Weapon", "Flametal Battle Idol", "Пламенно-металлический идол битвы"),
            new Entry("Upgrader6Armor", "Flametal Protection Idol", "Пламенно-металлический идол защиты"),
            new Entry("Upgrader7Weapon", "Bloodgold Battle Idol", "Идол битвы из кровавого золота"),
            new Entry("Upgrader7Armor", "Bloodgold Protection Idol", "Идол защиты из кровавого золота"),
            new Entry(CustomId, "Haldor Idol", "Идол Хальдора"),
            new Entry(AdamantineId, "Haldor's Adamantine Idol", "Адамантиновый идол Хальдора"),
        };

        /// <summary>
        /// Static initializers run in textual order, so Items must stay declared above this line;
        /// otherwise BuildIds would read a null array.
        /// </summary>
        private static readonly HashSet<string> Ids = BuildIds();

        private static HashSet<string> BuildIds()
        {
            // Ordinal comparison makes membership case-sensitive, so "upgrader0weapon" is not
            // treated as an idol.
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (Entry e in Items)
                set.Add(e.Id);
            return set;
        }

        internal static bool IsIdol(string prefabName)
        {
            // A null name is answered with false before the set is consulted.
            return prefabName != null && Ids.Contains(prefabName);
        }

        internal static string Label(string prefabName)
        {
            foreach (Entry e in Items)
            {
                // Ordinal string equality; a null or unknown name matches no entry and falls
                // through to null.
                if (e.Id == prefabName)
                    return e.DisplayLabel;
            }
            return null;
        }
    }
}
