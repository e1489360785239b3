/*
 * Hel's Oath settings: the synced damage that charges all three souls (scaled by world progress)
 * in balance.cfg, and the local Soul Swap key in general.cfg, bound as a Jotunn button.
 */
using BepInEx.Configuration;
using HaldorExpansion.Configuration;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace HaldorExpansion.Features.HelOath
{
    internal static class HelOathConfiguration
    {
        internal static ConfigEntry<float> SoulChargeDamage;
        internal static ButtonConfig SoulSwapButton;

        /// <summary>
        /// The Value is read on every access, so a synced change applies to the next computation,
        /// after ScaleRequiredDamage has applied world progress.
        /// </summary>
        internal static float RequiredDamage => HelOathWorldProgression.ScaleRequiredDamage(SoulChargeDamage.Value);

        internal static void Register(ConfigFile config, ConfigFile input)
        {
            string section = ItemNames.ConfigSection(ItemNames.HelOathEn, ItemNames.HelOathRu);
            // This value is synced and kept within 1 to 1,000,000, so the required damage base is
            // never zero or negative.
            SoulChargeDamage = config.BindConfig(section, "Damage to charge three souls", 600f,
                "Confirmed enemy damage with the awakened Hel's Oath that charges all three souls (a third per soul). Scaled by world progress: x0.25 in a fresh world, +0.125 per defeated boss. / Урон, заряжающий три души; масштабируется прогрессом мира.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(1f, 1000000f));
            // The key is bound in the local input file, not synced, and defaults to E.
            ConfigEntry<KeyCode> key = input.Bind(section, "Soul Swap Key", KeyCode.E, "Soul Swap key. Requires an awakened Hel's Oath, a fully visible soul and 40% of maximum stamina.");
            // BlockOtherInputs is set the same way as for the Facebreaker and Ragnarok buttons.
            // HintToken supplies the key hint text.
            SoulSwapButton = new ButtonConfig { Name = "valrator_he_hel_soul_swap", Config = key, HintToken = HelOathIds.SoulSwapKey, BlockOtherInputs = true };
            InputManager.Instance.AddButton(HaldorExpansionPlugin.GUID, SoulSwapButton);
        }
    }
}
