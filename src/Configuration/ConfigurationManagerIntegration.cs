/*
 * Adds this plugin's extra settings to the configuration manager plugin, which it finds by GUID
 * through the BepInEx Chainloader and reaches through reflection. Initialize must run before
 * Update, which polls every frame and retries installation every 5 seconds until it succeeds or
 * fails for good. Installation patches two manager methods with Harmony postfixes. One appends
 * wrappers for the balance and trading UI entries whenever the manager builds its list, and the
 * other reorders this plugin's categories after each filter pass. visibleServerEntries holds the
 * appended wrappers so Update can flip their read-only flag when the host or non-host state
 * changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace HaldorExpansion.Configuration
{
    internal static class ConfigurationManagerIntegration
    {
        /// <summary>
        /// Holds only the wrappers from the latest list build, because AddExtendedSettings clears
        /// it first, so Update never toggles stale wrappers.
        /// </summary>
        private static readonly List<object> visibleServerEntries = new List<object>();
        private const string ManagerGuid = "com.bepis.bepinex.configurationmanager";
        private static ConfigurationRuntime runtime;
        private static HaldorExpansionPlugin plugin;
        private static FieldInfo allSettingsField;
        private static MethodInfo rebuildFilteredSettings, setReadOnly, setDisplayName;
        private static ConstructorInfo settingConstructor;
        /// <summary>
        /// installed and unavailable are final. Once either is set, TryInstall is never called
        /// again, and categoryOrderUnavailable switches reordering off after its first failure.
        /// </summary>
        private static bool installed, unavailable, categoryOrderUnavailable;
        /// <summary>
        /// A null lastClientState makes the first Update after installation always apply the
        /// read-only flag. nextAttempt starting at 0 makes the first install attempt immediate.
        /// </summary>
        private static bool? lastClientState; private static float nextAttempt;

        internal static void Initialize(ConfigurationRuntime configuration, HaldorExpansionPlugin owner)
        { runtime = configuration; plugin = owner; }

        internal static void Update()
        {
            if (runtime == null || unavailable) return;
            if (!installed)
            {
                if (Time.unscaledTime >= nextAttempt) { nextAttempt = Time.unscaledTime + 5f; TryInstall(); }
                return;
            }
            // Entries are read-only only when a network instance exists and is not the server.
            // With no instance, or on the host, they stay editable.
            bool isClient = ZNet.instance != null && !ZNet.instance.IsServer();
            // Setters are invoked only when the state changes, not on every frame.
            if (lastClientState == isClient) return;
            lastClientState = isClient;
            for (int i = 0; i < visibleServerEntries.Count; i++) setReadOnly.Invoke(visibleServerEntries[i], new object[] { isClient });
        }

        private static void TryInstall()
        {
            // A manager that is not loaded yet returns without setting unavailable, so the
            // 5-second retry keeps trying.
            if (!Chainloader.PluginInfos.TryGetValue(ManagerGuid, out PluginInfo info) || info.Instance == null) return;
            try
            {
                Type manager = info.Instance.GetType(), entryType = manager.Assembly.GetType("ConfigurationManager.ConfigSettingEntry"), baseType = manager.Assembly.GetType("ConfigurationManager.SettingEntryBase");
                MethodInfo builder = AccessTools.Method(manager, "BuildSettingList");
                allSettingsField = AccessTools.Field(manager, "_allSettings");
                rebuildFilteredSettings = AccessTools.Method(manager, "BuildFilteredSettingList");
                settingConstructor = entryType?.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(ConfigEntryBase), typeof(BaseUnityPlugin) }, null);
                setReadOnly = baseType?.GetProperty("ReadOnly", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetSetMethod(true);
                setDisplayName = baseType?.GetProperty("DispName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetSetMethod(true);
                // Any missing member throws here, and the catch marks the integration unavailable
                // for good.
                if (builder == null || allSettingsField == null || rebuildFilteredSettings == null || settingConstructor == null || setReadOnly == null || setDisplayName == null) throw new NotSupportedException("Unsupported ConfigurationManager settings API.");
                new Harmony("valrator.haldor.expansion.configurationmanager").Patch(builder, postfix: new HarmonyMethod(AccessTools.Method(typeof(ConfigurationManagerIntegration), nameof(AddExtendedSettings))));
                new Harmony("valrator.haldor.expansion.configurationmanager.order").Patch(rebuildFilteredSettings, postfix: new HarmonyMethod(AccessTools.Method(typeof(ConfigurationManagerIntegration), nameof(PrioritizeCategories))));
                installed = true;
                HaldorExpansionPlugin.Log.LogInfo("[Config] ConfigurationManager: balance.cfg and trading.yml settings available in F1.");
            }
            catch (Exception exception) { unavailable = true; HaldorExpansionPlugin.Log.LogWarning("[Config] ConfigurationManager integration disabled: " + exception.Message); }
        }


        /// <summary>
        /// Moves the named categories to the front in the given order and leaves the rest in their
        /// relative order. For example, [Configuration, Trading UI, Other, Compatibility] becomes
        /// [Compatibility, Trading UI, Configuration, Other]. Names that are missing, such as the
        /// Awakening one here, are skipped without using up a slot.
        /// </summary>
        private static void PrioritizeCategories(object __instance)
        {
            if (categoryOrderUnavailable) return;
            try
            {
                if (!(ReadMember(__instance, "_filteredSetings") is IEnumerable settings)) return;
                string[] order = { "Compatibility", "Trading UI", "Configuration", "Awakening / Пробуждение" };
                foreach (object entry in settings)
                {
                    // Only entries owned by this plugin's GUID are reordered.
                    if (!(ReadMember(entry, "Info") is BepInPlugin identity) || identity.GUID != "valrator.haldor.expansion") continue;
                    // Lists that cannot be changed in place are skipped instead of throwing.
                    if (!(ReadMember(entry, "Categories") is IList categories) || categories.IsReadOnly || categories.IsFixedSize) continue;
                    int target = 0;
                    foreach (string name in order)
                    {
                        // The search starts at target, so categories already placed are never
                        // moved again.
                        for (int i = target; i < categories.Count; i++)
                        {
                            if (!string.Equals(ReadMember(categories[i], "Name") as string, name, StringComparison.Ordinal)) continue;
                            object category = categories[i];
                            if (i != target) { categories.RemoveAt(i); categories.Insert(target, category); }
                            target++; break;
                        }
                    }
                }
            }
            catch (Exception exception) { categoryOrderUnavailable = true; HaldorExpansionPlugin.Log.LogWarning("[Config] Cannot prioritize configuration categories in F1: " + exception.Message); }
        }

        /// <summary>
        /// Looks for a field first and then a property, including non-public members through
        /// AccessTools. It returns null for a null instance or when neither member exists.
        /// </summary>
        private static object ReadMember(object instance, string name)
        {
            if (instance == null) return null;
            FieldInfo field = AccessTools.Field(instance.GetType(), name);
            if (field != null) return field.GetValue(instance);
            PropertyInfo property = AccessTools.Property(instance.GetType(), name);
            return property?.GetValue(instance, null);
        }

        /// <summary>
        /// Runs after the manager's list build and appends to the list that build produced. A
        /// failure is only logged, so the next build tries again.
        /// </summary>
        private static void AddExtendedSettings(object __instance)
        {
            try
            {
                if (!(allSettingsField.GetValue(__instance) is IList settings) || runtime?.Balance == null) return;
                visibleServerEntries.Clear(); bool isClient = ZNet.instance != null && !ZNet.instance.IsServer();
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in runtime.Balance)
                {
                    object wrapper = settingConstructor.Invoke(new object[] { entry.Value, plugin }); setReadOnly.Invoke(wrapper, new object[] { isClient });
                    settings.Add(wrapper); visibleServerEntries.Add(wrapper);
                }
                // The Russian display name is chosen only when Russian is the selected language. A
                // null name from TradingDisplayName leaves the wrapper's default name.
                bool russian = Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Russian";
                foreach (ConfigEntryBase entry in runtime.TradingUiEntries)
                {
                    object wrapper = settingConstructor.Invoke(new object[] { entry, plugin });
                    string display = runtime.TradingDisplayName(entry, russian); if (display != null) setDisplayName.Invoke(wrapper, new object[] { display });
                    setReadOnly.Invoke(wrapper, new object[] { isClient }); settings.Add(wrapper); visibleServerEntries.Add(wrapper);
                }
                // Recording the state stops the next Update from setting the flags again. The
                // filtered rebuild makes the new entries visible and also triggers
                // PrioritizeCategories.
                lastClientState = isClient; rebuildFilteredSettings.Invoke(__instance, null);
            }
            catch (Exception exception) { HaldorExpansionPlugin.Log.LogWarning("[Config] Cannot display balance.cfg in F1: " + exception.Message); }
        }
    }
}
