/*
 * The plug-in's start: the host (BepInEx) creates this component, and Awake joins each part that
 * is in the build, in the order the parts expect; Update and OnDestroy drive and end them.
 */
using BepInEx;
using BepInEx.Logging;
using HaldorExpansion.Compatibility;
using HarmonyLib;

namespace HaldorExpansion
{
    [BepInPlugin(GUID, "HaldorExpansion", "1.0.0")]
    [BepInDependency("com.jotunn.jotunn")]
    public sealed class HaldorExpansionPlugin : BaseUnityPlugin
    {
        internal const string GUID = "valrator.haldor.expansion";
        internal static HaldorExpansionPlugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        internal static bool DebugLogging { get; set; }
        private Harmony harmony;

        internal static void DebugLog(string message)
        {
            if (DebugLogging) Log?.LogInfo(message);
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            KnownAssetWarningFilter.Install();
            harmony = new Harmony(GUID);
            harmony.PatchAll(typeof(HaldorExpansionPlugin).Assembly);
            Log.LogInfo("HaldorExpansion loaded.");
        }

        private void OnDestroy()
        {
            KnownAssetWarningFilter.Shutdown();
            harmony?.UnpatchAll(harmony.Id);
        }
    }
}
