/*
 * Registers the plug-in's texts with Jotunn's localization: English for every token the plug-in
 * shows to a player, and Russian for the texts the code holds in Russian (item names and the
 * awakened lines). The Berserker texts carry the current balance.cfg numbers, which is why
 * ConfigurationRuntime calls this again after a settings change; a repeated call overwrites.
 * An item's _desc text starts with its _lore text, the shape ItemLoreTooltip expects.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HaldorExpansion.Configuration;
using HaldorExpansion.Features.Awakened;
using HaldorExpansion.Features.Berserker;
using HaldorExpansion.Features.HelOath;
using HaldorExpansion.Trading;
using Jotunn.Managers;

namespace HaldorExpansion.Presentation
{
    /// <summary>
    /// The only fields, Stages and ItemTitles, are fixed. Every text is rebuilt from scratch on
    /// each call, so numbers read from configuration are whatever it holds at that moment.
    /// </summary>
    internal static class ModLocalization
    {
        /// <summary>
        /// These are the numerals for the Wrath and Hel's Touch stages, indexed by stage minus one:
        /// stage 1 reads "I" and stage 5 reads "V". The loop in AddLocalizations runs to
        /// Stages.Length, so adding a numeral adds a stage's texts.
        /// </summary>
        private static readonly string[] Stages = { "I", "II", "III", "IV", "V" };

        /// <summary>Item name token, English name, Russian name.</summary>
        private static readonly string[,] ItemTitles =
        {
            { "$item_bow_heloath", ItemNames.HelOathEn, ItemNames.HelOathRu },
            { "$item_valrator_he_berserker_axe", ItemNames.BerserkerGreataxeEn, ItemNames.BerserkerGreataxeRu },
            { "$item_valrator_he_berserker_cloak", ItemNames.BerserkerCloakEn, ItemNames.BerserkerCloakRu },
            { "$item_valrator_he_berserker_helmet", ItemNames.BerserkerHelmetEn, ItemNames.BerserkerHelmetRu },
            { "$item_brisingamen", ItemNames.BrisingamenEn, ItemNames.BrisingamenRu },
            { "$item_norn_thread", ItemNames.NornThreadEn, ItemNames.NornThreadRu },
            { "$item_chest_delayeddoom", ItemNames.SilentReckoningEn, ItemNames.SilentReckoningRu },
            { "$item_crossbow_silenthunt", ItemNames.ShadowHuntEn, ItemNames.ShadowHuntRu },
            { "$item_weapon_gritcestus", ItemNames.BoneCrushersEn, ItemNames.BoneCrushersRu },
            { "$item_chest_pitking", ItemNames.PitKingEn, ItemNames.PitKingRu },
            { "$item_cape_peltofhelheim", ItemNames.PeltOfHelheimEn, ItemNames.PeltOfHelheimRu },
            { "$item_cape_woundedbeast", ItemNames.WoundedBeastEn, ItemNames.WoundedBeastRu },
            { "$item_cape_fracturedbreath", ItemNames.BurnedResolveEn, ItemNames.BurnedResolveRu },
        };

        /// <summary>
        /// The English table is filled first, and the Russian table is filled alongside it. Both
        /// are passed to the game's localization only at the end, with the leading $ removed from
        /// every key.
        /// </summary>
        internal static void AddLocalizations()
        {
            // Every _lore entry here must exist before Describe reads it, or Describe throws
            // KeyNotFoundException. Brisingamen and the crossbow have no _lore entry and get their
            // _desc set directly. The carry-weight text keeps a {0} placeholder that this method
            // does not fill.
            var en = new Dictionary<string, string>
            {
                [UiTextIds.ShopAll] = "All",
                [UiTextIds.ShopEquipment] = "Equipment",
                [UiTextIds.ShopWood] = "Wood",
                [UiTextIds.ShopMetals] = "Metals",
                [UiTextIds.ShopResources] = "Resources",
                [UiTextIds.ShopOther] = "Other",
                [UiTextIds.TooltipScroll] = "Mouse wheel or PageUp/PageDown to scroll",
                ["$item_bow_heloath_lore"] = "A bow bound by an oath to Hel; the fallen answer its call.",
                ["$item_valrator_he_berserker_axe_lore"] = "Made for those who fight past reason; every wound feeds its wrath.",
                ["$item_valrator_he_berserker_cloak_lore"] = "Worn by warriors who trade their safety for fury.",
                ["$item_valrator_he_berserker_helmet_lore"] = "A helm that hardens as the rage grows.",
                ["$item_chest_delayeddoom_lore"] = "It does not spare you the blow; it only lets you pay later.",
                ["$item_weapon_gritcestus_lore"] = "Iron knuckles made for breaking faces.",
                ["$item_cape_peltofhelheim_lore"] = "A pelt taken from beyond the gates of Helheim.",
                ["$item_cape_fracturedbreath_lore"] = "Scorched and cracked, it still endures.",
                ["$item_norn_thread_lore"] = "A thread spun by the Norns; fate holds a moment longer.",
                ["$item_chest_pitking_lore"] = "The mantle of a king who ruled from the pit.",
                ["$item_cape_woundedbeast_lore"] = "The hide of a beast that would not die of its wounds.",
                ["$item_valrator_he_idol_lore"] = "An idol Haldor keeps for those who want better gear.",
                ["$item_valrator_he_adamantine_idol_lore"] = "Haldor's rarest idol, cut from adamantine.",
                ["$item_brisingamen_desc"] = "A corrupted necklace that lets its wearer carry more.",
                ["$item_crossbow_silenthunt_desc"] = "A crossbow for hunting unseen.",
                ["$se_brisingamen_carry_desc"] = "Carry weight +{0}",
                ["$se_valrator_he_berserker_cloak"] = ItemNames.BerserkerCloakEn,
                ["$se_valrator_he_berserker_helmet"] = ItemNames.BerserkerHelmetEn,
                ["$se_valrator_he_berserker_helmet_desc"] = "Armor rises with each Wrath stage.",
                ["$se_valrator_he_berserker_blood_debt"] = "Blood Debt",
                ["$se_valrator_he_berserker_ragnarok_exhaustion"] = "Exhaustion",
                ["$ability_valrator_he_berserker_ragnarok"] = "Ragnarok",
                ["$msg_valrator_he_berserker_ragnarok_cast"] = "Ragnarok!",
                ["$msg_valrator_he_berserker_ragnarok_no_target"] = "No target for Ragnarok",
                ["$se_delayeddoom_regen"] = "Regeneration",
                ["$se_delayeddoom_regen_desc"] = "Restores health while the delayed debt lasts.",
                ["$se_valrator_he_delayeddoom_debt"] = "Delayed Doom",
                ["$se_valrator_he_delayeddoom_debt_desc"] = "Damage taken is paid over time.",
                ["$se_he_facebreaker_clash"] = "Facebreaker",
                ["$se_he_facebreaker_clash_desc"] = "Movement speed -60%.",
                [HelOathIds.SoulSwapKey] = "Soul Swap",
                [HelOathIds.SoulSwapUnavailableKey] = "No soul to swap with",
                [HelOathIds.SoulSwapNoStaminaKey] = "Not enough stamina",
                ["$he_adamantine_forge_label"] = "Adamantine",
                ["$he_adamantine_forge_warning"] = "Adamantine upgrade: on failure the item loses one level",
            };
            // The Russian table holds only item names and, further down, the awakened texts.
            var ru = new Dictionary<string, string>();
            for (int i = 0; i < ItemTitles.GetLength(0); i++)
            {
                // Each ItemTitles row is token, English name, Russian name. Indexer assignment
                // means a repeated token overwrites the earlier entry instead of throwing.
                en[ItemTitles[i, 0]] = ItemTitles[i, 1];
                ru[ItemTitles[i, 0]] = ItemTitles[i, 2];
            }
            // Only two idols from the trading catalog get a name here.
            foreach (HaldorIdolCatalog.Entry idol in HaldorIdolCatalog.Items)
            {
                // Every catalog entry other than the custom and adamantine idols is skipped.
                if (idol.Id != HaldorIdolCatalog.CustomId && idol.Id != HaldorIdolCatalog.AdamantineId) continue;
                en["$item_" + idol.Id] = idol.Name;
                // The Russian name is cut from the front of DisplayLabel by dropping the English
                // name plus three more characters from its end. For example, a label of 20
                // characters with a Name of 8 keeps the first 9. A label shorter than Name plus
                // three makes Substring throw ArgumentOutOfRangeException.
                ru["$item_" + idol.Id] = idol.DisplayLabel.Substring(0, idol.DisplayLabel.Length - idol.Name.Length - 3);
            }
            // The four numbers come from the Berserker configuration and are formatted by Number.
            // For example, 5 hits and 2.5 seconds read "Every 5 hits" and "after 2.5 s".
            Describe(en, "$item_valrator_he_berserker_axe", "Every " + Number(BerserkerConfiguration.HitsPerStageValue) +
                " hits on enemies add a Wrath stage, up to V; a stage fades after " + Number(BerserkerConfiguration.DecayIntervalValue) +
                " s without a hit. Losing health builds Blood Debt. At Wrath II with " + Number(BerserkerConfiguration.ReckoningMinimumDebtValue) +
                " Debt the secondary attack becomes Reckoning. At Wrath V with the Berserker Cloak and " +
                Number(BerserkerConfiguration.RagnarokMinimumDebtValue) + " Debt, Ragnarok calls down meteors.");
            // One string serves both the cloak item and its status effect, so the two texts cannot
            // drift apart. A fraction of 0.25 shows as "25%".
            string cloak = "Incoming damage +" + Percent(BerserkerConfiguration.CloakIncomingDamageBonusFraction) +
                ", Blood Debt gain +" + Percent(BerserkerConfiguration.CloakBloodDebtGainBonusFraction) + ".";
            Describe(en, "$item_valrator_he_berserker_cloak", cloak);
            en["$se_valrator_he_berserker_cloak_desc"] = cloak;
            // This reuses the helmet status-effect text set in the initial table, so the item
            // description and the effect text match.
            Describe(en, "$item_valrator_he_berserker_helmet", en["$se_valrator_he_berserker_helmet_desc"]);
            // The chest's effect line is the delayed-debt status text from the initial table.
            Describe(en, "$item_chest_delayeddoom", en["$se_valrator_he_delayeddoom_debt_desc"]);
            // These effect numbers are literal text and do not follow balance.cfg.
            Describe(en, "$item_norn_thread", "When a hit would kill you, one thread is used up and every hit is cancelled for 3 s.");
            Describe(en, "$item_cape_woundedbeast", "Below 50% health, restores 1% of maximum health per second.");
            // For these five items the description is the lore alone, with no blank line and no
            // effect text.
            foreach (string item in new[] { "$item_cape_peltofhelheim", "$item_chest_pitking", "$item_cape_fracturedbreath", "$item_weapon_gritcestus", "$item_bow_heloath" }) en[item + "_desc"] = en[item + "_lore"];
            // The idol lore keys come from the initial table. The idols' names were added in the
            // catalog loop above.
            Describe(en, "$item_valrator_he_idol", "Upgrades an item at the upgrade station.");
            Describe(en, "$item_valrator_he_adamantine_idol", "Upgrades an item at the upgrade station; on failure the item loses one level.");
            // All four exhaustion values come from configuration. Fractions go through Percent and
            // the duration through Number, for example "Movement -30%, ... for 10 s."
            en["$se_valrator_he_berserker_ragnarok_exhaustion_desc"] = "Movement -" + Percent(BerserkerConfiguration.RagnarokExhaustionMovePenaltyFraction) +
                ", attack speed -" + Percent(BerserkerConfiguration.RagnarokExhaustionAttackPenaltyFraction) +
                ", stamina regeneration -" + Percent(BerserkerConfiguration.RagnarokExhaustionStaminaRegenPenaltyFraction) +
                " for " + Number(BerserkerConfiguration.RagnarokExhaustionDurationValue) + " s.";
            // The loop runs stage 1 through 5 and writes four tokens per stage, giving twenty in
            // all.
            for (int stage = 1; stage <= Stages.Length; stage++)
            {
                // The key is the prefix followed by the stage number. For stage 3, prefix + "3"
                // reads "Wrath III".
                en[BerserkerIds.WrathKeyPrefix + stage] = "Wrath " + Stages[stage - 1];
                // Bonuses are looked up per stage. If stage 3 gave 0.15 attack speed and 0.1
                // stamina reduction, the text would read "Attack speed +15%, attack stamina cost
                // -10%."
                en[BerserkerIds.WrathKeyPrefix + stage + "_desc"] = "Attack speed +" + Percent(BerserkerConfiguration.WrathAttackSpeedBonusFraction(stage)) +
                    ", attack stamina cost -" + Percent(BerserkerConfiguration.WrathStaminaReductionFraction(stage)) + ".";
                // Hel's Touch shares the numerals, and its description is the same for every
                // stage.
                en[HelOathIds.TouchNameKey(stage)] = "Hel's Touch " + Stages[stage - 1];
                en[HelOathIds.TouchDescriptionKey(stage)] = "Marked by Hel's Oath.";
            }
            // The awakened texts are added last, after every token above, once with false for the
            // English table and once with true for the Russian one.
            AwakenedDescriptions.AddTranslations(en, false);
            AwakenedDescriptions.AddTranslations(ru, true);
            // The game's localization keeps its words without the leading $ of the token.
            var localization = LocalizationManager.Instance.GetLocalization();
            // TrimStart removes every leading $, not only the first. ToDictionary throws
            // ArgumentException if two keys become equal after trimming, such as "$x" and "x".
            localization.AddTranslation("English", en.ToDictionary(pair => pair.Key.TrimStart('$'), pair => pair.Value));
            localization.AddTranslation("Russian", ru.ToDictionary(pair => pair.Key.TrimStart('$'), pair => pair.Value));
        }

        /// <summary>The description is the lore, a blank line, then what the item does.</summary>
        private static void Describe(Dictionary<string, string> en, string itemKey, string effect)
        {
            // The lore comes first, then "\n\n" as a blank line, then the effect. Any existing
            // _desc for the item is overwritten, and a missing _lore throws KeyNotFoundException.
            en[itemKey + "_desc"] = en[itemKey + "_lore"] + "\n\n" + effect;
        }

        /// <summary>
        /// This shows at most one decimal and no trailing zero: 2 shows as "2" and 1.26 as "1.3".
        /// The invariant culture keeps a dot as the separator whatever the player's locale.
        /// </summary>
        private static string Number(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);
        /// <summary>
        /// The fraction is scaled to a percentage: 0.25 gives "25%" and 0.125 gives "12.5%".
        /// </summary>
        private static string Percent(float fraction) => Number(fraction * 100f) + "%";
    }
}
