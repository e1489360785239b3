/*
 * Binds the Facebreaker key in the general config (section "Bone Crushers / Костоломы", default the
 * right mouse button) and registers it with Jotunn as a button that blocks other inputs on the same
 * key, the way the Ragnarok key is bound. Register runs from the start before the configuration is
 * finished.
 */
using BepInEx.Configuration;
using HaldorExpansion.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace HaldorExpansion.Features.Cestus
{
    internal static class CestusInputRegistration
    {
        internal static ConfigEntry<KeyCode> FacebreakerKeyConfig;
        internal static ButtonConfig FacebreakerButton;

        internal static void Register(ConfigFile input)
        {
            FacebreakerKeyConfig = input.Bind(ItemNames.ConfigSection(ItemNames.BoneCrushersEn, ItemNames.BoneCrushersRu), "Facebreaker Ability Key", KeyCode.Mouse1,
                "Facebreaker key: hold to aim, release to pull the enemies in the strip. / Клавиша Facebreaker: удерживайте для прицеливания, отпустите, чтобы притянуть врагов в полосе.");
            FacebreakerButton = new ButtonConfig { Name = "valrator_he_cestus_facebreaker", Config = FacebreakerKeyConfig, BlockOtherInputs = true };
            InputManager.Instance.AddButton(HaldorExpansionPlugin.GUID, FacebreakerButton);
        }
    }
}
