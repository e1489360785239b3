/*
 * Lists the idol prefabs: sixteen Upgrader ids, paired by tier into battle and protection, plus
 * the two ids defined here. Each has an English name and a combined Russian and English label. A
 * set built from the list answers the membership checks used for shop sorting and for blocking
 * custom entries, and Label finds the display text by a linear scan.
 */
using System;
using System.Collections.Generic;

namespace HaldorExpansion.Trading
{
    internal static class HaldorIdolCatalog
    {
        internal const string CustomId = "valrator_he_idol";
        internal const string AdamantineId = "valrator_he_adamantine_idol";
        internal const int AdamantineBuyPrice = 3000;
        internal const int AdamantineSellPrice = 2500;
        internal const int BuyPrice = 700;
        internal const int SellPrice = 400;

        /// <summary>
        /// Name keeps the English text alone, while DisplayLabel puts the Russian name first, so
        /// the first entry reads "Деревянный идол битвы / Wooden Battle Idol".
        /// </summary>
        internal sealed class Entry
        {
            internal readonly string Id;
            internal readonly string Name;
            internal readonly string DisplayLabel;

            internal Entry(string id, string englishName, string russianName)
            {
                Id = id;
                Name = englishName;
                DisplayLabel = russianName + " / " + englishName;
            }
        }

        /// <summary>
        /// Label returns the first match, so if an id were repeated, its first label would be used
        /// and Ids would count it once.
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
            new Entry(AdamantineId, "Haldor's Adamantine Idol", "Адамантиновый идол Хальдора")
        };

        /// <summary>
        /// Static fields initialise in textual order, so Items is already filled when BuildIds
        /// runs.
        /// </summary>
        private static readonly HashSet<string> Ids = BuildIds();

        private static HashSet<string> BuildIds()
        {
            HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
            foreach (Entry entry in Items) result.Add(entry.Id);
            return result;
        }

        /// <summary>
        /// Ordinal, case-sensitive match; null is never an idol.
        /// </summary>
        internal static bool IsIdol(string prefabName)
        {
            return prefabName != null && Ids.Contains(prefabName);
        }

        /// <summary>
        /// Returns null for any name not listed, including null.
        /// </summary>
        internal static string Label(string prefabName)
        {
            foreach (Entry entry in Items)
                if (entry.Id == prefabName) return entry.DisplayLabel;
            return null;
        }
    }
}
