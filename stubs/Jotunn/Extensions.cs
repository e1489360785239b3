// Small working replacement of Jotunn for this project (not Jotunn's code): binding a setting
// with its limits and configuration-manager tag in one call.
using System;
using BepInEx.Configuration;
using Jotunn.Configs;

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        /// <summary>
        /// Binds the setting with a ConfigDescription carrying acceptableValues and a
        /// ConfigurationManagerAttributes tag (configAttributes, or a new one) whose IsAdminOnly is
        /// synced, with Order and CustomDrawer set when given.
        /// </summary>
        public static ConfigEntry<T> BindConfig<T>(
            this ConfigFile config,
            string section,
            string key,
            T defaultValue,
            string description,
            bool synced = true,
            int? order = null,
            AcceptableValueBase acceptableValues = null,
            Action<ConfigEntryBase> customDrawer = null,
            ConfigurationManagerAttributes configAttributes = null)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            var attributes = configAttributes ?? new ConfigurationManagerAttributes();
            attributes.IsAdminOnly = synced;
            if (order.HasValue) attributes.Order = order;
            if (customDrawer != null) attributes.CustomDrawer = customDrawer;
            return config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues, attributes));
        }
    }
}
