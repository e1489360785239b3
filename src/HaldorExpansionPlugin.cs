/*
 * The plug-in's start: the host (BepInEx) creates this component, and Awake joins each part that
 * is in the build, in the order the parts expect; Update and OnDestroy drive and end them.
 */
using BepInEx;
using BepInEx.Logging;
using HaldorExpansion.Compatibility;
using HaldorExpansion.Configuration;
using HaldorExpansion.Features.Awakened;
using HaldorExpansion.Features.Berserker;
using HaldorExpansion.Features.Cestus;
using HaldorExpansion.Features.HelOath;
using HaldorExpansion.Features.Upgrades;
using HaldorExpansion.Patches;
using HaldorExpansion.Presentation;
using HarmonyLib;

namespace HaldorExpansion
{
    /// <summary>
    /// The Jotunn dependency makes the host load that library before this plug-in.
    /// </summary>
    [BepInPlugin(GUID, "HaldorExpansion", "1.0.0")]
    [BepInDependency("com.jotunn.jotunn")]
    public sealed class HaldorExpansionPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// GUID is also the Harmony id, so OnDestroy's UnpatchAll removes only the patches this
        /// plug-in applied.
        /// </summary>
        internal const string GUID = "valrator.haldor.expansion";
        internal static HaldorExpansionPlugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        internal static bool DebugLogging { get; set; }
        private Harmony harmony;
        private ConfigurationRuntime configuration;

        /// <summary>
        /// Debug messages are dropped unless DebugLogging is on, and nothing is written before Log
        /// is set.
        /// </summary>
        internal static void DebugLog(string message)
        {
            if (DebugLogging) Log?.LogInfo(message);
        }

        /// <summary>
        /// Every part registers its entries between configuration.Open and configuration.Finish;
        /// the settings-manager integration and localizations come after Finish, and the Harmony
        /// patches are applied only after all of these.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            KnownAssetWarningFilter.Install();
            configuration = new ConfigurationRuntime();
            configuration.Open(this);
            TradingUiConfiguration.Register(configuration.General);
            ItemTooltipController.RegisterConfig(configuration.General);
            BerserkerConfiguration.Register(configuration.Balance, configuration.General);
            CestusInputRegistration.Register(configuration.General);
            HelOathConfiguration.Register(configuration.Balance, configuration.General);
            AwakenedConfiguration.Register(configuration.Balance);
            AdamantineIdolRegistration.RegisterConfig(configuration.Balance);
            TradingDefaults.Register(configuration.TradeEntries);
            configuration.Finish();
            ConfigurationManagerIntegration.Initialize(configuration, this);
            ModLocalization.AddLocalizations();
            harmony = new Harmony(GUID);
            // PatchAll applies every [HarmonyPatch] class in this assembly, among them the
            // Character, Projectile and Player hooks of the Hel's Oath and Norn Thread features.
            harmony.PatchAll(typeof(HaldorExpansionPlugin).Assembly);
            ObjectDB_Awake_Patch.Initialize();
            QualityTestCommand.Register();
            Log.LogInfo("HaldorExpansion loaded.");
        }

        /// <summary>
        /// Runs each frame; configuration uses a null check because it is assigned only partway
        /// through Awake.
        /// </summary>
        private void Update()
        {
            configuration?.Update();
            ConfigurationManagerIntegration.Update();
            BerserkerRagnarokWeather.Update();
        }

        /// <summary>
        /// Tears down the ObjectDB hook, warning filter and weather state first, then removes the
        /// patches; harmony may still be null if Awake stopped before creating it.
        /// </summary>
        private void OnDestroy()
        {
            ObjectDB_Awake_Patch.Shutdown();
            KnownAssetWarningFilter.Shutdown();
            BerserkerRagnarokWeather.Reset();
            harmony?.UnpatchAll(harmony.Id);
        }
    }
}
