/*
 * Hides three exact Jotunn AssetManager warning messages by patching BepInEx's
 * ManualLogSource.Log(LogLevel, object) with a Harmony prefix. Install patches once and keeps the
 * Harmony instance in a static field, which also works as the installed flag. Shutdown unpatches
 * and clears that field, so Install can run again later. The prefix hands each call to ShouldLog,
 * and a false result makes Harmony skip the original Log call.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;

namespace HaldorExpansion.Compatibility
{
    /// <summary>
    /// Suppresses Jotunn AssetManager's "Ambiguous asset name for path"
    /// warnings for Stone1_huge, caverock_pillar and highstone.
    ///
    /// Narrow on every axis, so every other warning still reaches the log:
    ///  - Patches one method, BepInEx.Logging.ManualLogSource.Log(LogLevel, object).
    ///  - level == Warning, SourceName == "Jotunn.Managers.AssetManager",
    ///    data is a string equal to one of the 3 ambiguous-path messages.
    ///  - Anything that doesn't match is forwarded untouched.
    /// </summary>
    internal static class KnownAssetWarningFilter
    {
        private const string SourceName = "Jotunn.Managers.AssetManager";

        /// <summary>
        /// Stays null until a patch succeeds, so a failed Install leaves the filter uninstalled and
        /// a later Install call tries again.
        /// </summary>
        private static Harmony harmony;

        internal static void Install()
        {
            if (harmony != null) return;
            try
            {
                // The lookup uses exact parameter types so no other Log overload is patched;
                // AccessTools.Method returns null rather than throwing when nothing matches, hence
                // the explicit throw.
                var logMethod = AccessTools.Method(
                    typeof(ManualLogSource), "Log",
                    new[] { typeof(LogLevel), typeof(object) });
                if (logMethod == null)
                    throw new MissingMethodException("ManualLogSource.Log(LogLevel, object)");

                var prefix = AccessTools.Method(
                    typeof(KnownAssetWarningFilter), nameof(Prefix));

                var harm = new Harmony("valrator.haldor.expansion.knownassetwarnings");
                harm.Patch(logMethod, prefix: new HarmonyMethod(prefix));
                // Assigned only after Patch returns, so an exception on the way leaves the field
                // null.
                harmony = harm;
            }
            catch (Exception e)
            {
                // The failure is logged and swallowed, and logging carries on unfiltered; if the
                // plugin log is null, nothing is written.
                HaldorExpansionPlugin.Log?.LogWarning(
                    "[HaldorExpansion] Known asset warning filter unavailable: " + e);
            }
        }

        internal static void Shutdown()
        {
            if (harmony == null) return;
            // UnpatchAll with this instance's Harmony ID removes only the patches made under it.
            harmony.UnpatchAll(harmony.Id);
            harmony = null;
        }

        // __0/__1 target exactly the ManualLogSource.Log(LogLevel, object)
        // overload. Returning false skips Log entirely.
        private static bool Prefix(ManualLogSource __instance, LogLevel __0, object __1)
        {
            return ShouldLog(__instance.SourceName, __0, __1);
        }

        /// <summary>
        /// Returns false only when all three checks match; for example a Warning from
        /// "Jotunn.Managers.AssetManager" carrying the Stone1_huge text is dropped, but the same
        /// text at LogLevel.Error passes because the level test runs first. The source name is
        /// compared with ordinal string equality.
        /// </summary>
        internal static bool ShouldLog(string sourceName, LogLevel level, object data)
        {
            if (level != LogLevel.Warning) return true;
            if (sourceName != SourceName) return true;

            // Exact-string check only — any other AssetManager warning
            // (including a non-string payload) passes through unchanged.
            if (!(data is string text) || !IsKnownSpurious(text))
                return true;

            return false;
        }

        /// <summary>
        /// Uses ordinal ==, so a message that differs by case, spacing or path separator is not
        /// suppressed.
        /// </summary>
        private static bool IsKnownSpurious(string text)
        {
            return text == AmbiguousStone1HugePath ||
                   text == AmbiguousCaverockPillarPath ||
                   text == AmbiguousHighstonePath;
        }

        private const string AmbiguousStone1HugePath =
            "Ambiguous asset name for path. old: "
            + "Assets/world/Props/stone/Stone1_huge.prefab, "
            + "new: Assets/world/Props/DeepNorth/HotSpring/Stone1_huge.prefab, "
            + "using old path";

        private const string AmbiguousCaverockPillarPath =
            "Ambiguous asset name for path. old: "
            + "Assets/world/Props/Caverocks/caverock_pillar.prefab, "
            + "new: Assets/world/Props/DeepNorth/HotSpring/caverock_pillar.prefab, "
            + "using old path";

        private const string AmbiguousHighstonePath =
            "Ambiguous asset name for path. old: "
            + "Assets/world/Props/Rocks/highstone.prefab, "
            + "new: Assets/world/Props/DeepNorth/HotSpring/highstone.prefab, "
            + "using old path";
    }
}
