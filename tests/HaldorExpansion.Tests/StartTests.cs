/*
 * Starts the plug-in through the test host and checks that the BepInEx chain loader holds the
 * returned instance. It also checks that the Harmony postfix on Player.Update is registered under
 * the plug-in's ID and is removed when the engine loop resets. Finally it checks that the
 * known-asset warning filter swallows three exact AssetManager warnings, and only while it is
 * installed.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HaldorExpansion.Compatibility;
using HarmonyLib;
using Xunit;

namespace HaldorExpansion.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoaderStartsThePluginAndItPatchesTheGame()
        {
            var plugin = Host.Start();

            // The instance must be the one BepInEx records under the plug-in ID, and the static
            // Log must be set during start-up.
            Assert.Same(plugin, Chainloader.PluginInfos["valrator.haldor.expansion"].Instance);
            Assert.NotNull(HaldorExpansionPlugin.Log);
            var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "Update"));
            Assert.Contains(patches.Postfixes, p => p.owner == "valrator.haldor.expansion");

            // Resetting the loop must unpatch, so later tests start with no postfix owned by the
            // plug-in.
            UnityEngine.EngineLoop.Reset();
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "Update"))?.Postfixes.FirstOrDefault(p => p.owner == "valrator.haldor.expansion"));
        }

        /// <summary>
        /// These three constants are the exact warning texts the filter is expected to drop.
        /// </summary>
        private const string Stone = "Ambiguous asset name for path. old: Assets/world/Props/stone/Stone1_huge.prefab, new: Assets/world/Props/DeepNorth/HotSpring/Stone1_huge.prefab, using old path";
        private const string Pillar = "Ambiguous asset name for path. old: Assets/world/Props/Caverocks/caverock_pillar.prefab, new: Assets/world/Props/DeepNorth/HotSpring/caverock_pillar.prefab, using old path";
        private const string Highstone = "Ambiguous asset name for path. old: Assets/world/Props/Rocks/highstone.prefab, new: Assets/world/Props/DeepNorth/HotSpring/highstone.prefab, using old path";

        [Fact]
        public void KnownAssetWarningsAreDroppedUntilShutdown()
        {
            var written = new List<(LogLevel, object)>();
            // Only entries from the AssetManager source that reach listeners are recorded, so
            // anything the filter drops never appears in written.
            void Record(ManualLogSource source, LogLevel level, object data) { if (source.SourceName == "Jotunn.Managers.AssetManager") written.Add((level, data)); }
            ManualLogSource.LogWritten += Record;
            var assets = new ManualLogSource("Jotunn.Managers.AssetManager");
            try
            {
                KnownAssetWarningFilter.Install();
                assets.LogWarning(Stone);
                assets.LogWarning(Pillar);
                assets.LogWarning(Highstone);
                Assert.Empty(written);

                // Two entries pass through: the same text at error level, and a lowercased copy.
                // So matching depends on the level and is case-sensitive. The Other source is
                // ignored by Record itself, which leaves the count at 2.
                assets.LogError(Stone);
                assets.LogWarning(Stone.ToLowerInvariant());
                new ManualLogSource("Other").LogWarning(Stone);
                Assert.Equal(2, written.Count);

                // After Shutdown the same warning is written again, which makes 3.
                KnownAssetWarningFilter.Shutdown();
                assets.LogWarning(Stone);
                Assert.Equal(3, written.Count);
            }
            finally
            {
                // On the normal path Shutdown runs a second time here, so it must tolerate
                // repeated calls.
                KnownAssetWarningFilter.Shutdown();
                ManualLogSource.LogWritten -= Record;
            }
        }
    }
}
