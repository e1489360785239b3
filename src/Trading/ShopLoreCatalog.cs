/*
 * Maps item name tokens to lore text keys and chooses the tooltip text for a shop entry.
 * DescriptionFor tries the lore key for the shared name first, then the item's own description,
 * then an empty string, so it never returns null.
 */
using System.Collections.Generic;

namespace HaldorExpansion.Trading
{
    /// <summary>
    /// Long-form lore for mod items, used in place of their native description.
    /// Values are localization keys because they follow the active Language.
    /// </summary>
    internal static class ShopLoreCatalog
    {
        /// <summary>
        /// Keys are matched ordinally and case-sensitively against SharedData.m_name; two entries
        /// map to a _desc key instead of a _lore key.
        /// </summary>
        private static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>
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
        /// Null or unlisted names give null, which lets DescriptionFor fall back to the item's own
        /// description.
        /// </summary>
        internal static string ForItem(string name)
        {
            string lore;
            return name != null && Descriptions.TryGetValue(name, out lore) ? lore : null;
        }

        internal static string DescriptionFor(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return string.Empty;
            return ForItem(shared.m_name) ?? shared.m_description ?? string.Empty;
        }
    }
}
