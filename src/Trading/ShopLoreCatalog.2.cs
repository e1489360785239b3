/*
 * Resolves the description shown for a shop item. A fixed table maps certain item names to their
 * lore text keys. DescriptionFor falls back to the item's own description when the table has no
 * entry.
 */
using System.Collections.Generic;

namespace HaldorExpansion.Trading
{
    internal static class ShopLoreCatalog
    {
        /// <summary>
        /// Keyed by the item's m_name with the default string comparer, so lookups are exact and
        /// case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, string> Descriptions =
            new Dictionary<string, string>
            {
                { "$item_valrator_he_adamantine_idol", "$item_valrator_he_adamantine_idol_lore" },
                { "$item_valrator_he_idol", "$item_valrator_he_idol_lore" },
                { "$item_valrator_he_berserker_axe", "$item_valrator_he_berserker_axe_lore" },
                { "$item_valrator_he_berserker_cloak", "$item_valrator_he_berserker_cloak_lore" },
                { "$item_valrator_he_berserker_helmet", "$item_valrator_he_berserker_helmet_lore" },
                { "$item_bow_heloath", "$item_bow_heloath_lore" },
                { "$item_chest_delayeddoom", "$item_chest_delayeddoom_lore" },
                { "$item_weapon_gritcestus", "$item_weapon_gritcestus_lore" },
                { "$item_cape_peltofhelheim", "$item_cape_peltofhelheim_lore" },
                { "$item_cape_fracturedbreath", "$item_cape_fracturedbreath_lore" },
                { "$item_brisingamen", "$item_brisingamen_desc" },
                { "$item_norn_thread", "$item_norn_thread_lore" },
                { "$item_chest_pitking", "$item_chest_pitking_lore" },
                { "$item_cape_woundedbeast", "$item_cape_woundedbeast_lore" },
                { "$item_crossbow_silenthunt", "$item_crossbow_silenthunt_desc" }
            };

        /// <summary>
        /// Returns null for a null name, since TryGetValue would throw on a null key. It also
        /// returns null for a name with no entry, which leaves the fallback to the caller.
        /// </summary>
        internal static string ForItem(string name)
        {
            string description;
            return name != null && Descriptions.TryGetValue(name, out description) ? description : null;
        }

        internal static string DescriptionFor(ItemDrop.ItemData.SharedData shared)
        {
            // The order of preference is the catalog entry, then the item's own m_description,
            // then an empty string, so callers never get null. A null shared also gives an empty
            // string.
            return shared == null ? string.Empty : ForItem(shared.m_name) ?? shared.m_description ?? string.Empty;
        }
    }
}
