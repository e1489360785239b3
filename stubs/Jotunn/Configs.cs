// Small working replacement of Jotunn for this project (not Jotunn's code): the plain settings
// objects the plug-in fills in for recipes, key bindings and configuration-manager display.
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>A recipe by names: the item made, its stations and what it costs.</summary>
    public class RecipeConfig
    {
        /// <summary>The recipe's name; "Recipe_" plus Item when empty.</summary>
        public string Name { get; set; }
        /// <summary>Prefab name of the item made.</summary>
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        /// <summary>Prefab name of the crafting station (none when empty or not in ZNetScene).</summary>
        public string CraftingStation { get; set; }
        /// <summary>Prefab name of the repair station (none when empty or not in ZNetScene).</summary>
        public string RepairStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    /// <summary>One ingredient of a recipe, by prefab name.</summary>
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; } = 1;
        public bool Recover { get; set; } = true;
    }

    /// <summary>A key binding: the game button Name, pressed with the config entry's key (else Key).</summary>
    public class ButtonConfig
    {
        public string Name { get; set; }
        public ConfigEntry<KeyCode> Config { get; set; }
        public KeyCode Key { get; set; }
        /// <summary>Localization token of the key hint shown for the button.</summary>
        public string HintToken { get; set; }
        /// <summary>Whether pressing the button is meant to keep other inputs on the key from acting.</summary>
        public bool BlockOtherInputs { get; set; }

        internal KeyCode CurrentKey => Config != null ? Config.Value : Key;
    }

    /// <summary>
    /// Tag on a setting's ConfigDescription read by BepInEx's configuration manager (its fields by
    /// name). IsAdminOnly marks a setting synchronized from the server.
    /// </summary>
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
        public int? Order;
        public bool? Browsable;
        public bool? ReadOnly;
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
