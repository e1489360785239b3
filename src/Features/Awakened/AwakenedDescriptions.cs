/*
 * Builds the tooltip text for upgradeable artifacts. ForItem chooses between a hidden-potential
 * line and the artifact's own description based on quality. InsertBeforeLore splices that text
 * into an existing tooltip ahead of its lore paragraph. AddTranslations fills a key-to-text
 * dictionary for one language. Both ForItem and AddTranslations get their keys from Key, so the
 * entries written and the keys looked up through Localization.instance follow one naming scheme.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace HaldorExpansion.Features.Awakened
{
    internal static class AwakenedDescriptions
    {
        /// <summary>
        /// Localized template with a {0} slot that ForItem fills with the quality threshold.
        /// </summary>
        internal const string HiddenKey = "$haldor_awakened_hidden";
        private const string Prefix = "$haldor_awakened_";

        /// <summary>
        /// Derives an artifact's text key from its enum name in lower case, e.g. Artifact.HelOath
        /// gives "$haldor_awakened_heloath", so renaming an enum member changes its key.
        /// ToLowerInvariant keeps the key identical under any system culture.
        /// </summary>
        internal static string Key(Artifact artifact) =>
            Prefix + artifact.ToString().ToLowerInvariant();

        /// <summary>
        /// Returns null for items that are not artifacts or when Localization.instance is not yet
        /// set, so callers must treat null as nothing to add.
        /// </summary>
        internal static string ForItem(ItemDrop.ItemData item, int tooltipQuality)
        {
            Artifact artifact = AwakenedEquipment.Identify(item);
            if (artifact == Artifact.None || Localization.instance == null)
            {
                return null;
            }
            // A positive tooltipQuality overrides the item's own level, so a tooltip shown for
            // another upgrade level is judged at that level. Zero or less falls back to m_quality.
            // E.g. if the threshold were 4, an item at level 3 shown for level 4 gets the full
            // description.
            int quality = tooltipQuality > 0 ? tooltipQuality : item.m_quality;
            int threshold = AwakenedBalance.QualityThreshold;
            if (quality < threshold)
            {
                // The localized template is the format string, so a translation must keep its {0}
                // and contain no other braces, or string.Format throws a FormatException.
                return string.Format(
                    CultureInfo.InvariantCulture,
                    Localization.instance.Localize(HiddenKey),
                    threshold);
            }
            return Localization.instance.Localize(Key(artifact));
        }

        /// <summary>
        /// Puts the potential text just above the lore paragraph when the tooltip ends with that
        /// lore, and otherwise appends it. An empty tooltip or empty potential returns the tooltip
        /// unchanged.
        /// </summary>
        internal static string InsertBeforeLore(
            string tooltip, string potential, string lore)
        {
            if (string.IsNullOrEmpty(tooltip) || string.IsNullOrEmpty(potential))
            {
                return tooltip;
            }
            // Ordinal matching means the lore must be the exact tail of the tooltip, character for
            // character, with no culture rules applied.
            if (!string.IsNullOrEmpty(lore) &&
                tooltip.EndsWith(lore, StringComparison.Ordinal))
            {
                // Trailing line breaks are trimmed so that exactly one blank line separates
                // sections. E.g. tooltip "Stats\n\nLore" with lore "Lore" gives body "Stats" and
                // the result "Stats\n\nPotential\n\nLore". If the tooltip is only the lore, body
                // is empty and no leading blank line is added.
                string body = tooltip.Substring(0, tooltip.Length - lore.Length)
                    .TrimEnd('\r', '\n');
                return body + (body.Length > 0 ? "\n\n" : "")
                    + potential + "\n\n" + lore;
            }
            return tooltip + "\n\n" + potential;
        }

        /// <summary>
        /// Prints at most two decimals, drops trailing zeros and always uses a dot separator
        /// regardless of the user's locale. E.g. 30f gives "30" and 12.5f gives "12.5".
        /// </summary>
        private static string Number(float value) =>
            value.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Takes a fraction rather than a percentage: 0.25f gives "25%" and 1f gives "100%".
        /// </summary>
        private static string Percent(float value) => Number(value * 100f) + "%";

        /// <summary>
        /// Writes one language's texts into the dictionary through the indexer, so existing entries
        /// with the same keys are overwritten and repeated calls are harmless. ru selects Russian,
        /// otherwise English. Every artifact entry starts with the same bold heading, while the
        /// hidden line does not.
        /// </summary>
        internal static void AddTranslations(
            Dictionary<string, string> text, bool ru)
        {
            text[HiddenKey] = "<color=#AA5555>" + (ru
                ? "Скрытый потенциал: пробуждается на {0}-м уровне улучшения предмета."
                : "Hidden Potential: awakens at upgrade level {0}.") + "</color>";
            string heading = "<color=#FF5555><b>" + (ru
                ? "Пробуждённый потенциал:"
                : "Awakened Potential:") + "</b></color> ";
            text[Key(Artifact.DelayedDoomChest)] = heading + (ru
                ? "При активном отложенном долге и здоровье не выше "
                + Percent(AwakenedBalance.DelayedDoomChest.HealthThreshold) + " восстанавливает " + Percent(AwakenedBalance.DelayedDoomChest.HealthPerSecond)
                + " максимального здоровья в секунду."
                : "While delayed damage debt is active and health is at or below "
                + Percent(AwakenedBalance.DelayedDoomChest.HealthThreshold) + ", restores " + Percent(AwakenedBalance.DelayedDoomChest.HealthPerSecond)
                + " of maximum health per second.");
            text[Key(Artifact.BerserkerHelmet)] = heading + (ru
                ? "Пир павших. При активной Ярости каждое убийство обычной или альтернативной атакой Секиры берсерка восстанавливает "
                + Percent(AwakenedBalance.BerserkerHelmet.MissingHealthOnKill) + " недостающего здоровья."
                : "Feast of the Fallen. With Wrath active, each kill with a normal or alternate Berserker Greataxe attack restores "
                + Percent(AwakenedBalance.BerserkerHelmet.MissingHealthOnKill) + " of missing health.");
            text[Key(Artifact.BerserkerCloak)] = heading + (ru
                ? "Рагнарёк сохраняет Ярость. Расход долга и истощение остаются прежними."
                : "Ragnarok preserves Wrath. Debt consumption and exhaustion remain unchanged.");
            // The 25% stated here, and the health, skill, fall and stamina figures in the entries
            // below, are the AwakenedBalance constants that AwakenedStats applies in gameplay.
            text[Key(Artifact.ScorchedEnduranceCloak)] = heading + (ru
                ? "Небольшая устойчивость к рубящему урону: снижение на "
                + Percent(AwakenedBalance.ScorchedEnduranceCloak.SlashReduction) + "."
                : "Slight resistance to slash damage: " + Percent(AwakenedBalance.ScorchedEnduranceCloak.SlashReduction) + " reduction.");
            text[Key(Artifact.WoundedBeastCloak)] = heading + (ru
                ? "При ношении: +" + Number(AwakenedBalance.WoundedBeastCloak.Health) + " максимального здоровья и +"
                + Number(AwakenedBalance.WoundedBeastCloak.Unarmed) + " к навыку безоружного боя (не выше "
                + Number(AwakenedBalance.SkillCap) + ")."
                : "While equipped: +" + Number(AwakenedBalance.WoundedBeastCloak.Health) + " maximum health and +"
                + Number(AwakenedBalance.WoundedBeastCloak.Unarmed) + " Unarmed skill (capped at " + Number(AwakenedBalance.SkillCap) + ").");
            text[Key(Artifact.HelheimPelt)] = heading + (ru
                ? "При ношении: +" + Number(AwakenedBalance.HelheimPelt.Stamina) + " максимальной выносливости. Урон от падения снижен на "
                + Percent(AwakenedBalance.HelheimPelt.FallDamageReduction) + "."
                : "While equipped: +" + Number(AwakenedBalance.HelheimPelt.Stamina) + " maximum stamina. Fall damage reduced by "
                + Percent(AwakenedBalance.HelheimPelt.FallDamageReduction) + ".");
            text[Key(Artifact.PitKingChest)] = heading + (ru
                ? "[Стальное Сердце]: бонус сета заменяется на +" + Percent(1f)
                : "[Steel Heart]: replaces the set's bonus with +" + Percent(1f));
            text[Key(Artifact.BerserkerAxe)] = heading + (ru
                ? "Кровавая жатва. Каждое убийство обычной или альтернативной атакой даёт "
                + Number(AwakenedBalance.BerserkerAxe.DebtOnKill) + " кровавого долга."
                : "Bloody Harvest. Each kill with a normal or alternate attack grants "
                + Number(AwakenedBalance.BerserkerAxe.DebtOnKill) + " Blood Debt.");
            text[Key(Artifact.BoneCrushers)] = heading + (ru
                ? "Удары восстанавливают здоровье в размере "
                + Percent(AwakenedBalance.BoneCrushers.LifeSteal) + " фактически снятого здоровья врага. Не действует на Возмездие."
                : "Attacks restore health equal to " + Percent(AwakenedBalance.BoneCrushers.LifeSteal)
                + " of the enemy health actually lost. Does not apply to the Retribution.");
            // The percentages and seconds in this long text are still built through Percent and
            // Number, so both languages print them in the same format.
            text[Key(Artifact.HelOath)] = heading + (ru
                ? "<color=#BFE8DF><b>Призраки последней охоты</b></color>\n<i>Не всем павшим дозволено обрести покой. Некоторым суждено вновь услышать зов охоты.</i>\n\nКаждая стрела Клятвы Хель, настигшая врага, отзывается эхом во владениях мёртвых. На этот зов из холодной мглы возвращаются до трёх павших охотников, обречённых вновь натянуть тетивы.\n\nИх стрелы следуют за стрелами хозяина, сохраняя "
                + Percent(0.33f) + " их силы. Ни стены, ни камень не властны над оружием тех, кто уже переступил порог смерти.\n\nКогда пробуждаются <color=#D5F5FF><b>Объятия Хель</b></color>, павшие исполняют последний приказ. Каждый выпускает усиленную стрелу, несущую "
                + Percent(0.5f) + " мощи способности, после чего души возвращаются во владения своей повелительницы.\n\n<color=#8ED8D1><b>Обмен душами</b></color>\n<i>Завеса между жизнью и смертью истончается перед тем, кто осмелится пожертвовать душой.</i>\n\nЦеной одного из призраков хозяин Клятвы Хель способен мгновенно преодолеть пространство, заняв место павшего охотника. Но даже такой переход требует жертвы собственной жизненной силой.\nКлавиша: E (по умолчанию). Стоимость: 1 душа и "
                + Percent(0.4f)
                + " максимальной выносливости.\n\nНо ни одна душа не принадлежит миру живых вечно. Когда новые стрелы перестают находить жертву, через "
                + Number(30f)
                + " с связь с Хель начинает слабеть. Один за другим павшие возвращаются в её чертоги - по одному каждые "
                + Number(10f)
                + " с. Стоит Клятве Хель покинуть руки хозяина, и призраки вновь растворяются в холодной мгле, а души продолжают угасать в том же ритме.\n\n<color=#A9B8BA><i>Стрелы павших не питают силу Клятвы Хель.</i></color>"
                : "<color=#BFE8DF><b>Ghosts of the Last Hunt</b></color>\n<i>Not all fallen are granted rest. Some are destined to hear the call of the hunt once more.</i>\n\nEvery arrow of Hel's Oath that finds its mark echoes through the realm of the dead. Answering the call, up to three fallen hunters emerge from the cold mist, bound to draw their bows once more.\n\nTheir arrows follow those of their master, retaining "
                + Percent(0.33f) + " of their power. Neither walls nor stone hold sway over the weapons of those who have already crossed the threshold of death.\n\nWhen <color=#D5F5FF><b>Hel's Embrace</b></color> awakens, the fallen obey one final command. Each releases an empowered arrow, bearing "
                + Percent(0.5f) + " of the ability's power, before their souls return to the realm of their mistress.\n\n<color=#8ED8D1><b>Soul Swap</b></color>\n<i>The veil between life and death grows thin before one willing to sacrifice a soul.</i>\n\nAt the cost of a single spirit, the bearer of Hel's Oath may cross the distance in an instant, taking the place of a fallen hunter. Yet even such passage demands a sacrifice of one's own vital strength.\nKey: E (default). Cost: 1 soul and "
                + Percent(0.4f)
                + " of maximum stamina.\n\nBut no soul belongs to the living world forever. When arrows cease to find their prey, the bond with Hel begins to weaken after "
                + Number(30f)
                + " s. One by one, the fallen return to her halls - one soul every "
                + Number(10f)
                + " s. Should Hel's Oath leave its bearer's hands, the ghosts dissolve into the cold mist once more, their souls continuing to fade at the same pace.\n\n<color=#A9B8BA><i>The arrows of the fallen do not replenish the power of Hel's Oath.</i></color>");
            // The stated cap is the Mathf.Min limit in AwakenedStats.Skill, which holds for both
            // skills.
            text[Key(Artifact.ShadowCrossbow)] = heading + (ru
                ? "Пока арбалет экипирован: +" + Number(AwakenedBalance.ShadowCrossbow.Sneak)
                + " к скрытности и +" + Number(AwakenedBalance.ShadowCrossbow.Crossbows)
                + " к арбалетам (каждый навык не выше " + Number(AwakenedBalance.SkillCap) + ")."
                : "While equipped: +" + Number(AwakenedBalance.ShadowCrossbow.Sneak) + " Sneak and +"
                + Number(AwakenedBalance.ShadowCrossbow.Crossbows) + " Crossbows (each skill capped at "
                + Number(AwakenedBalance.SkillCap) + ").");
            text[Key(Artifact.Brisingamen)] = heading + (ru
                ? "Благословение отвергнутой богини. При ношении: +"
                + Percent(AwakenedBalance.Brisingamen.StaminaRegenBonus) + " к восстановлению выносливости."
                : "Blessing of the Rejected Goddess. While equipped: +"
                + Percent(AwakenedBalance.Brisingamen.StaminaRegenBonus) + " stamina regeneration.");
        }
    }
}
