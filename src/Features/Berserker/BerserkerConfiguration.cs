/*
 * Registers the Berserker greataxe and cloak tuning values, the local Blood Debt HUD settings and
 * the Ragnarok key, then exposes accessors that sanitize what was read. Gameplay entries go into
 * the config file passed as `config` with `synced: true`. The HUD and key entries go into the
 * `input` file through plain `Bind`. `Register` must run before any gameplay accessor is read,
 * because those accessors dereference their entries with no null check. HUD accessors fall back to
 * their bound defaults instead. Each numeric accessor passes its value through `FiniteClamp` using
 * the same range and default it was bound with, and percent settings are scaled by 0.01 into
 * fractions.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace HaldorExpansion.Features.Berserker
{
    internal static class BerserkerConfiguration
    {
        /// <summary>
        /// Tuning entries, assigned only in `Register`. Every accessor below that reads one of
        /// these has no null guard, so reading it before `Register` throws a
        /// NullReferenceException.
        /// </summary>
        internal static ConfigEntry<float> HitsPerWrathStage,
            WrathDecayInterval,
            BloodDebtPerFullHealthBar,
            BloodDebtIncomingGraceSeconds,
            BloodDebtOutgoingGraceSeconds,
            BloodDebtPrimaryHitGain,
            BloodDebtSecondaryHitGain,
            BloodDebtDecayPercentPerSecond,
            ReckoningMinimumDebt,
            ReckoningSpendPercent,
            ReckoningLifeStealPercent,
            WrathAttackSpeedPercentPerStage,
            WrathStaminaCostReductionPercentPerStage,
            WrathCloakRunSpeedBonusAtMaxPercent,
            CloakIncomingDamageBonusPercent,
            CloakBloodDebtGainBonusPercent,
            RagnarokMinimumDebt,
            RagnarokCastDuration,
            RagnarokExhaustionDuration,
            RagnarokExhaustionMovePenaltyPercent,
            RagnarokExhaustionAttackPenaltyPercent,
            RagnarokExhaustionStaminaRegenPenaltyPercent;
        /// <summary>
        /// Built in `Register` around the key entry and added to Jotunn's InputManager, so the key
        /// can be rebound through the input config.
        /// </summary>
        internal static ButtonConfig RagnarokButton;
        /// <summary>
        /// Per-player HUD entries kept in the input file. Their accessors below substitute defaults
        /// while these are still null.
        /// </summary>
        internal static ConfigEntry<bool> BloodDebtHudEnabled,
            BloodDebtHudMatchHealthSize;
        internal static ConfigEntry<int> BloodDebtHudOffsetX, BloodDebtHudOffsetY;
        internal static ConfigEntry<float> BloodDebtHudScale, BloodDebtHudCustomWidth, BloodDebtHudCustomHeight;

        /// <summary>
        /// Both files must be non-null. Every greataxe and cloak entry gets a section name from
        /// `ConfigSection` with English and Russian labels, and the HUD entries use one fixed
        /// bilingual section. The acceptable ranges declared here are repeated in the `FiniteClamp`
        /// calls further down, so a range change needs editing in both places.
        /// </summary>
        internal static void Register(ConfigFile config, ConfigFile input)
        {
            // The lower bound is 0.25 rather than 1, so fractional hit counts per stage are
            // accepted.
            HitsPerWrathStage = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Hits per Wrath stage",
                2f,
                "Valid enemy hits with the Berserker Greataxe required to gain one Wrath stage. Applies to subsequent hits. / Применяется к последующим попаданиям.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0.25f, 100f));

            // The lower bound of 0.5 s keeps the interval strictly positive, and
            // `DecayIntervalValue` enforces the same floor.
            WrathDecayInterval = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Wrath decay interval",
                10f,
                "Seconds without a valid Berserker Greataxe hit before one Wrath stage is lost. Each lost stage restarts the same interval.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0.5f, 300f));

            // The range starts at 0, so Blood Debt from lost health can be switched off entirely.
            // The description says the value is normalized to Max HP.
            BloodDebtPerFullHealthBar = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Blood Debt per full Max HP lost",
                320f,
                "Blood Debt granted for losing 100% of Max HP cumulatively to hostile creatures, measured from real post-defense HP loss. This Max-HP-normalized value keeps Debt generation consistent across progression.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 1000000f));

            // Incoming and outgoing grace are separate timers with separate defaults of 10 s and 5
            // s. Both allow 0.
            BloodDebtIncomingGraceSeconds = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Blood Debt incoming damage grace seconds",
                10f,
                "Blood Debt cannot decay until this many seconds have passed since the last eligible hostile-creature HP loss.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 600f));

            BloodDebtOutgoingGraceSeconds = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Blood Debt axe hit grace seconds",
                5f,
                "Blood Debt cannot decay until this many seconds have passed since the last valid Berserker Greataxe hit.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 600f));

            // Primary and secondary hit gains are flat amounts per hit, with defaults of 6 and 15.
            BloodDebtPrimaryHitGain = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Blood Debt per primary axe hit",
                6f,
                "Blood Debt granted by each valid primary Berserker Greataxe hit. Reckoning never grants this Debt.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 1000000f));

            BloodDebtSecondaryHitGain = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Blood Debt per secondary axe hit",
                15f,
                "Blood Debt granted by each valid normal secondary Berserker Greataxe hit. Reckoning never grants this Debt.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 1000000f));

            // The cap of 100 is percent per second, and `DebtDecayRateValue` applies the same cap.
            BloodDebtDecayPercentPerSecond = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Blood Debt decay percent per second",
                1.6f,
                "Exponential percent-per-second decrease while out of combat. No maximum Blood Debt limit.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 100f));

            // The floor of 1 stops Reckoning from being available with zero Debt.
            ReckoningMinimumDebt = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Reckoning minimum Blood Debt",
                100f,
                "Minimum Blood Debt required for the secondary greataxe attack to become Reckoning at Wrath II or higher.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(1f, 1000000f));

            // Read back through `ReckoningSpendFraction`, so the default of 35 becomes 0.35.
            ReckoningSpendPercent = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Reckoning Blood Debt spend percent",
                35f,
                "Percent of the current Blood Debt consumed on a successful Reckoning hit. Bonus damage is calculated from the amount actually spent.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 100f));

            ReckoningLifeStealPercent = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Reckoning lifesteal percent",
                40f,
                "Percent of the main target's final direct post-defense Reckoning damage restored as health. Overkill damage still counts.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 100f));

            // This value is a base multiplied by the per-stage factors in
            // `WrathSpeedStageFactors`, not a flat per-stage step. With the default of 10, Wrath
            // III gives 3.8 × 0.10 = 0.38.
            WrathAttackSpeedPercentPerStage = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Wrath attack speed percent per stage",
                10f,
                "Base speed bonus for the non-linear Wrath curve while wielding the Berserker Greataxe. Default 10 gives Wrath I–V: +20/+30/+38/+45/+50% attack speed. Changing this value scales all five stage bonuses proportionally.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 100f));

            // The cap of 19 bounds the base, but the stamina curve multiplies it by 7 and clamps
            // the result at 0.9. Any base above about 12.86 therefore hits the 90% cap at Wrath V.
            WrathStaminaCostReductionPercentPerStage = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Wrath stamina cost reduction percent per stage",
                5f,
                "Base of the non-linear stamina-cost reduction curve while wielding the Berserker Greataxe. Default 5 gives Wrath I-V: -14/-21/-26.6/-31.5/-35%. Changing this value scales all stages proportionally (max 90%).",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 19f));

            // This value is reached only at full Wrath progress. Lower stages scale it through
            // `WrathProgressFraction`, as traced at `WrathCloakRunSpeedBonusFraction`.
            WrathCloakRunSpeedBonusAtMaxPercent = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Cloak", "Плащ берсерка"),
                "Wrath V running speed bonus percent",
                15f,
                "Non-linear running (sprint) speed bonus with the Berserker Cloak and Greataxe equipped. The configured bonus is reached at Wrath V; does not modify walking or jogging speed.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 100f));

            // Range 0–500, turned into a 0–5 fraction by `CloakIncomingDamageBonusFraction`.
            CloakIncomingDamageBonusPercent = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Cloak", "Плащ берсерка"),
                "Incoming damage increase percent",
                30f,
                "Extra incoming damage taken while wearing the Berserker Cloak. Default 30 means 130% of incoming damage, after armor and resistances.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 500f));

            CloakBloodDebtGainBonusPercent = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Cloak", "Плащ берсерка"),
                "Blood Debt generation bonus percent",
                50f,
                "Extra Blood Debt generation while wearing the Berserker Cloak. Default 50 means 150% Blood Debt gain.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 500f));

            // The floor of 100 means Ragnarok can never need less Debt than this, whatever is
            // configured.
            RagnarokMinimumDebt = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Ragnarok minimum Blood Debt",
                600f,
                "Minimum Blood Debt required to cast the Ragnarok ability at Wrath V.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(100f, 1000000f));

            // The cast time has a 0.1 s floor, while exhaustion duration below allows 0.
            RagnarokCastDuration = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Ragnarok cast duration seconds",
                1.5f,
                "Cast time before the meteor rain is released.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0.1f, 10f));

            RagnarokExhaustionDuration = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Ragnarok exhaustion duration seconds",
                7f,
                "Duration of Exhaustion after Ragnarok resolves.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 30f));

            // All three exhaustion penalties are capped at 90%, so none of them can reach a full
            // 100% reduction.
            RagnarokExhaustionMovePenaltyPercent = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Ragnarok exhaustion movement penalty percent",
                40f,
                "Movement-speed penalty applied by Exhaustion after Ragnarok.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 90f));

            RagnarokExhaustionAttackPenaltyPercent = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Ragnarok exhaustion attack speed penalty percent",
                25f,
                "Attack-speed penalty applied by Exhaustion after Ragnarok. Subtracts from Wrath's attack-speed bonus.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 90f));

            RagnarokExhaustionStaminaRegenPenaltyPercent = config.BindConfig(
                HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"),
                "Ragnarok exhaustion stamina regeneration penalty percent",
                40f,
                "Stamina-regeneration penalty applied by Exhaustion after Ragnarok.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 90f));

            // Bound with plain `Bind` on `input` and no `synced` flag, unlike the gameplay
            // entries. Each player keeps their own value.
            BloodDebtHudEnabled = input.Bind("Blood Debt HUD / HUD Кровавого долга", "Enable HUD", true,
                "Show the Blood Debt gauge. Local setting: each player can hide it without disabling the mechanic. / Показывать шкалу Кровавого долга. Личная настройка, не влияет на механику.");
            // Offsets are bound as ints and widened to float by `BloodDebtHudX` and
            // `BloodDebtHudY`. These accessors do not clamp.
            BloodDebtHudOffsetX = input.Bind("Blood Debt HUD / HUD Кровавого долга", "Position X", -88, new ConfigDescription(
                "Horizontal offset in UI units from the LEFT edge of the vanilla health bar. Negative moves left; default -88 positions the gauge left of the food icons. Личный сдвиг по горизонтали от левого края полосы здоровья (отрицательный — влево).",
                new AcceptableValueRange<int>(-600, 600)));
            BloodDebtHudOffsetY = input.Bind("Blood Debt HUD / HUD Кровавого долга", "Position Y", 0, new ConfigDescription(
                "Vertical offset in UI units from the BOTTOM of the vanilla health bar. Positive moves up. / Личный сдвиг по вертикали от низа полосы здоровья (плюс — вверх).",
                new AcceptableValueRange<int>(-400, 400)));
            // Scale applies in both size modes. `BloodDebtHudScaleValue` clamps it to the same
            // 0.5–2 range.
            BloodDebtHudScale = input.Bind("Blood Debt HUD / HUD Кровавого долга", "Scale", 1f, new ConfigDescription(
                "Scale multiplier for the gauge in both auto-size and custom-size modes (default 1.0). Масштаб шкалы в обоих режимах размера (по умолчанию 1.0).",
                new AcceptableValueRange<float>(0.5f, 2f)));
            // When this is true, the custom width and height below are ignored.
            BloodDebtHudMatchHealthSize = input.Bind("Blood Debt HUD / HUD Кровавого долга", "Match HP Bar Size", true,
                "Automatically match the width and height of the vanilla HP bar (default). Disable to use Custom Width and Custom Height. Local-only setting. / Подстраивать ширину и высоту под колонку здоровья (по умолчанию включено). Выключите для ручной настройки ширины и высоты; не синхронизируется с сервером.");
            BloodDebtHudCustomWidth = input.Bind("Blood Debt HUD / HUD Кровавого долга", "Custom Width", 32f, new ConfigDescription(
                "Manual Blood Debt bar width in UI units. Used only when Match HP Bar Size is false. / Ширина шкалы в единицах интерфейса; работает при выключенной привязке к HP.",
                new AcceptableValueRange<float>(8f, 800f)));
            BloodDebtHudCustomHeight = input.Bind("Blood Debt HUD / HUD Кровавого долга", "Custom Height", 220f, new ConfigDescription(
                "Manual Blood Debt bar height in UI units. Used only when Match HP Bar Size is false. / Высота шкалы в единицах интерфейса; работает при выключенной привязке к HP.",
                new AcceptableValueRange<float>(16f, 1600f)));

            // The key lives in the input file with a default of E and shares the greataxe section
            // name. It is wrapped in a `ButtonConfig` with `BlockOtherInputs` set, then registered
            // under the mod's identifier string.
            ConfigEntry<KeyCode> key = input.Bind(HaldorExpansion.Configuration.ItemNames.ConfigSection("Berserker Greataxe", "Секира берсерка"), "Ragnarok Ability Key", KeyCode.E, "Ragnarok key. Requires Wrath V, the configured Blood Debt minimum and Berserker Cloak.");
            RagnarokButton = new ButtonConfig { Name = "valrator_he_berserker_ragnarok", Config = key, HintToken = "$ability_valrator_he_berserker_ragnarok", BlockOtherInputs = true };
            InputManager.Instance.AddButton("valrator.haldor.expansion", RagnarokButton);
        }

        /// <summary>
        /// Each HUD accessor returns the same default `Register` binds when its entry is null, so
        /// HUD code can query these before registration. For example, visibility defaults to true
        /// and X to -88.
        /// </summary>
        internal static bool BloodDebtHudVisible => BloodDebtHudEnabled == null || BloodDebtHudEnabled.Value;
        internal static float BloodDebtHudX => BloodDebtHudOffsetX == null ? -88f : BloodDebtHudOffsetX.Value;
        internal static float BloodDebtHudY => BloodDebtHudOffsetY == null ? 0f : BloodDebtHudOffsetY.Value;
        /// <summary>
        /// Scale, width and height go through `FiniteClamp` with their bound ranges. X and Y are
        /// returned raw.
        /// </summary>
        internal static float BloodDebtHudScaleValue => BloodDebtHudScale == null ? 1f : FiniteClamp(BloodDebtHudScale.Value, 0.5f, 2f, 1f);
        internal static bool BloodDebtHudAutoSize => BloodDebtHudMatchHealthSize == null || BloodDebtHudMatchHealthSize.Value;
        internal static float BloodDebtHudWidth => BloodDebtHudCustomWidth == null ? 32f : FiniteClamp(BloodDebtHudCustomWidth.Value, 8f, 800f, 32f);
        internal static float BloodDebtHudHeight => BloodDebtHudCustomHeight == null ? 220f : FiniteClamp(BloodDebtHudCustomHeight.Value, 16f, 1600f, 220f);
        /// <summary>
        /// These gameplay accessors have no null fallback, unlike the HUD accessors above, so they
        /// require `Register` to have run.
        /// </summary>
        internal static float HitsPerStageValue => FiniteClamp(HitsPerWrathStage.Value, 0.25f, 100f, 2f);
        internal static float DecayIntervalValue => FiniteClamp(WrathDecayInterval.Value, 0.5f, 300f, 10f);
        internal static float DebtPerFullHealthBarValue => FiniteClamp(BloodDebtPerFullHealthBar.Value, 0f, 1000000f, 320f);
        internal static float DebtIncomingGraceValue => FiniteClamp(BloodDebtIncomingGraceSeconds.Value, 0f, 600f, 10f);
        internal static float DebtOutgoingGraceValue => FiniteClamp(BloodDebtOutgoingGraceSeconds.Value, 0f, 600f, 5f);
        internal static float PrimaryDebtGainValue => FiniteClamp(BloodDebtPrimaryHitGain.Value, 0f, 1000000f, 6f);
        internal static float SecondaryDebtGainValue => FiniteClamp(BloodDebtSecondaryHitGain.Value, 0f, 1000000f, 15f);
        internal static float DebtDecayRateValue => FiniteClamp(BloodDebtDecayPercentPerSecond.Value, 0f, 100f, 1.6f);
        internal static float ReckoningMinimumDebtValue => FiniteClamp(ReckoningMinimumDebt.Value, 1f, 1000000f, 100f);
        /// <summary>
        /// Percent settings become fractions here, so a default of 35 returns 0.35. All callers
        /// should use these fractions rather than the raw entries.
        /// </summary>
        internal static float ReckoningSpendFraction => FiniteClamp(ReckoningSpendPercent.Value, 0f, 100f, 35f) * 0.01f;
        internal static float ReckoningLifeStealFraction => FiniteClamp(ReckoningLifeStealPercent.Value, 0f, 100f, 40f) * 0.01f;
        /// <summary>
        /// This is the per-stage base as a fraction, 0 to 1. The per-stage factor table multiplies
        /// it to get the actual bonus.
        /// </summary>
        internal static float WrathAttackSpeedFractionPerStage => FiniteClamp(WrathAttackSpeedPercentPerStage.Value, 0f, 100f, 10f) * 0.01f;
        // Non-linear curve: +20/+30/+38/+45/+50% at Wrath I-V with default 10%/stage.
        private static readonly float[] WrathSpeedStageFactors = { 0f, 2f, 3f, 3.8f, 4.5f, 5f };
        /// <summary>
        /// The stage is clamped to 0..`BerserkerState.MaxWrathStage` before it indexes the
        /// six-entry table, so out-of-range stages reuse the end values. Factor × base is capped at
        /// 2, which is +200%. With the default 0.10, Wrath V gives 5 × 0.10 = 0.50. With a setting
        /// of 100, Wrath V gives 5 × 1.0 = 5, which is clamped to 2.
        /// </summary>
        internal static float WrathAttackSpeedBonusFraction(int stage) => Mathf.Clamp(WrathSpeedStageFactors[Mathf.Clamp(stage, 0, BerserkerState.MaxWrathStage)] * WrathAttackSpeedFractionPerStage, 0f, 2f);
        /// <summary>
        /// This does not depend on config. It returns the stage factor divided by the Wrath V
        /// factor of 5, giving 0, 0.4, 0.6, 0.76, 0.9 and 1 for stages 0 through V. The stamina and
        /// run-speed curves use it to share the attack-speed curve's shape.
        /// </summary>
        internal static float WrathProgressFraction(int stage) => WrathSpeedStageFactors[Mathf.Clamp(stage, 0, BerserkerState.MaxWrathStage)] / 5f;
        internal static float WrathStaminaReductionFraction(int stage) =>
            Mathf.Clamp(WrathProgressFraction(stage) * 7f * FiniteClamp(WrathStaminaCostReductionPercentPerStage.Value, 0f, 19f, 5f) * 0.01f, 0f, 0.9f);
        /// <summary>
        /// No outer clamp is applied here. The result stays within 0–1 because progress is at most
        /// 1 and the setting is clamped to 100. With the default of 15, Wrath II gives 0.6 × 0.15 =
        /// 0.09.
        /// </summary>
        internal static float WrathCloakRunSpeedBonusFraction(int stage) =>
            WrathProgressFraction(stage) * FiniteClamp(WrathCloakRunSpeedBonusAtMaxPercent.Value, 0f, 100f, 15f) * 0.01f;
        /// <summary>
        /// Both cloak fractions range from 0 to 5. A default of 30 returns 0.30 and a default of 50
        /// returns 0.50.
        /// </summary>
        internal static float CloakIncomingDamageBonusFraction => FiniteClamp(CloakIncomingDamageBonusPercent.Value, 0f, 500f, 30f) * 0.01f;
        internal static float CloakBloodDebtGainBonusFraction => FiniteClamp(CloakBloodDebtGainBonusPercent.Value, 0f, 500f, 50f) * 0.01f;
        /// <summary>
        /// The 100 floor on this accessor matches the bound range, so an edited file cannot lower
        /// the Ragnarok threshold below it.
        /// </summary>
        internal static float RagnarokMinimumDebtValue => FiniteClamp(RagnarokMinimumDebt.Value, 100f, 1000000f, 600f);
        internal static float RagnarokCastDurationValue => FiniteClamp(RagnarokCastDuration.Value, 0.1f, 10f, 1.5f);
        /// <summary>
        /// A value of 0 here is allowed, and it gives no exhaustion time at all.
        /// </summary>
        internal static float RagnarokExhaustionDurationValue => FiniteClamp(RagnarokExhaustionDuration.Value, 0f, 30f, 7f);
        /// <summary>
        /// Each penalty fraction is at most 0.9. With the defaults, movement returns 0.40, attack
        /// speed 0.25 and stamina regeneration 0.40.
        /// </summary>
        internal static float RagnarokExhaustionMovePenaltyFraction => FiniteClamp(RagnarokExhaustionMovePenaltyPercent.Value, 0f, 90f, 40f) * 0.01f;
        internal static float RagnarokExhaustionAttackPenaltyFraction => FiniteClamp(RagnarokExhaustionAttackPenaltyPercent.Value, 0f, 90f, 25f) * 0.01f;
        internal static float RagnarokExhaustionStaminaRegenPenaltyFraction => FiniteClamp(RagnarokExhaustionStaminaRegenPenaltyPercent.Value, 0f, 90f, 40f) * 0.01f;

        /// <summary>
        /// NaN and either infinity return the fallback rather than a bound, so +Infinity yields the
        /// default instead of `max`. Finite values are clamped into [min, max]. The NaN check is
        /// needed because every comparison with NaN is false, so `Mathf.Clamp` alone would let NaN
        /// pass through unchanged.
        /// </summary>
        private static float FiniteClamp(float value, float min, float max, float fallback)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Mathf.Clamp(value, min, max);
        }
    }
}
