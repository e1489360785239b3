/*
 * Checks the plug-in's split configuration in the valrator-HaldorExpansion folder under the
 * BepInEx config path. It covers what a first start writes, how an older single cfg is merged and
 * moved aside, what a later start reports, how file edits are reloaded or rejected, how trading
 * prices are edited from the F1 ConfigurationManager, and how a client takes trading data from the
 * server. StartIn repeats a plug-in load over a chosen folder, so a test can simulate a restart or
 * seed files before loading. File edits are picked up by advancing EngineLoop in 3.1 s frames, and
 * Record and Debug.Logged collect what the plug-in logs about them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HaldorExpansion.Configuration;
using HaldorExpansion.Features.Berserker;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace HaldorExpansion.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Folder holding the split files; Trading and Balance are paths inside it.
        /// </summary>
        private static string Folder => Path.Combine(Paths.ConfigPath, "valrator-HaldorExpansion");
        private static string Trading => Path.Combine(Folder, "trading.yml");
        private static string Balance => Path.Combine(Folder, "balance.cfg");

        [Fact]
        public void FirstStartWritesTheSplitFilesWithTheBuiltInCatalog()
        {
            var plugin = Host.Start();

            foreach (var name in new[] { "general.cfg", "balance.cfg", "trading.yml", ".format-schema" })
                Assert.True(File.Exists(Path.Combine(Folder, name)), name);
            // The plug-in's own Config object points at general.cfg in the new folder.
            Assert.Equal(Path.Combine(Folder, "general.cfg"), plugin.Config.ConfigFilePath);
            var trading = File.ReadAllText(Trading);
            // The trading file is YAML with each item ID indented two spaces and its fields four;
            // the expected text fixes that layout and the built-in prices.
            Assert.Contains("  Iron:\n    price: 600\n", trading);
            Assert.Contains("  BowHelOath:\n", trading);
            Assert.Contains("  TrophyDeer:\n    price: 10\n", trading);

            // A restart with the files already in place must not produce a moved-notice or any
            // legacy backup.
            StartIn(Host.ConfigFolder); // a second start with nothing changed
            Assert.False(File.Exists(Path.Combine(Host.ConfigFolder, "valrator.haldor.expansion.CONFIG_MOVED.txt")));
            // Passes when the backups folder is missing or holds no legacy-* file.
            Assert.False(Directory.Exists(Path.Combine(Folder, "backups")) && Directory.GetFiles(Path.Combine(Folder, "backups"), "legacy-*").Any());
        }

        [Fact]
        public void OldConfigFillsOnlyTheMissingFilesAndIsMovedAside()
        {
            // A fresh temporary folder keeps the legacy file away from other tests' configuration.
            var folder = Path.Combine(Path.GetTempPath(), "he-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "valrator-HaldorExpansion"));
            // The legacy cfg holds one general, one balance and one trading value, while
            // general.cfg already exists with the opposite tooltip setting.
            var plugin = StartIn(folder,
                ("valrator.haldor.expansion.cfg", "[UI]\nEnable long item tooltips = false\n[Berserker]\nHits per Wrath stage = 4\n[Shop Progression - Materials]\nIron Price = 450\n"),
                ("valrator-HaldorExpansion/general.cfg", "[Compatibility]\nEnable long item tooltips = true\n"));

            // The existing general.cfg wins over the legacy value, while balance.cfg and
            // trading.yml, which were missing, take the legacy values 4 and 450.
            Assert.True(((ConfigEntry<bool>)plugin.Config[new ConfigDefinition("Compatibility", "Enable long item tooltips")]).Value);
            Assert.Equal(4f, BerserkerConfiguration.HitsPerWrathStage.Value);
            Assert.Contains("  Iron:\n    price: 450\n", File.ReadAllText(Trading));
            // The legacy file is removed, a copy of its contents is kept under backups, and a
            // notice starting "Settings moved" is left in its place.
            Assert.False(File.Exists(Path.Combine(folder, "valrator.haldor.expansion.cfg")));
            Assert.Contains("[Berserker]", File.ReadAllText(Directory.GetFiles(Path.Combine(Folder, "backups"), "legacy-*.cfg.bak").Single()));
            Assert.StartsWith("Settings moved", File.ReadAllText(Path.Combine(folder, "valrator.haldor.expansion.CONFIG_MOVED.txt")));
        }

        [Theory]
        [InlineData(null, "A configuration file is missing")]
        [InlineData("Hits per Wrath stage", "Missing or changed entries in balance.cfg")]
        public void LaterStartReportsAMissingFileOrChangedKeys(string removedKey, string report)
        {
            Host.Start();
            // A null key deletes the whole balance file; otherwise only the lines starting with
            // that key are dropped.
            if (removedKey == null) File.Delete(Balance);
            else File.WriteAllLines(Balance, File.ReadAllLines(Balance).Where(l => !l.StartsWith(removedKey)));
            var logged = new List<string>();
            void Record(string text, LogType type) => logged.Add(text);
            // Unity log messages are collected for the duration of the restart.
            Debug.Logged += Record;
            try { StartIn(Host.ConfigFolder); }
            finally { Debug.Logged -= Record; }

            Assert.Contains(logged, l => l.Contains(report));
        }

        [Fact]
        public void BalanceEditAppliesAfterTwoEqualReads()
        {
            Host.Start();
            File.WriteAllText(Balance, File.ReadAllText(Balance).Replace("Hits per Wrath stage = 2", "Hits per Wrath stage = 2.5"));

            // The first 3.1 s frame reads the changed file once and keeps 2; the second reads the
            // same text again and applies 2.5, because an edit takes effect only after two reads
            // agree.
            EngineLoop.Frame(3.1f);
            Assert.Equal(2f, BerserkerConfiguration.HitsPerWrathStage.Value);
            EngineLoop.Frame(3.1f);
            Assert.Equal(2.5f, BerserkerConfiguration.HitsPerWrathStage.Value);
        }

        [Theory]
        [InlineData("balance.cfg", "Hits per Wrath stage = 2", "Hits per Wrath stage = 1000", "Out of range")]
        [InlineData("trading.yml", "  Iron:", "  Ironwood:", "Unknown item ID: Ironwood")]
        [InlineData("trading.yml", "    price: 600", "\tprice: 450", "Use spaces, not tabs.")]
        public void BadEditIsLoggedAndTheLastValidValuesStay(string file, string from, string to, string report)
        {
            Host.Start();
            var path = Path.Combine(Folder, file);
            File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));
            // Two 3.1 s frames give the reloader the two equal reads an edit needs before it is
            // judged.
            var warnings = Record(() => { EngineLoop.Frame(3.1f); EngineLoop.Frame(3.1f); });

            // Each bad edit is reported by a warning that names the problem and ends "Last valid
            // settings retained.", and both the balance value and the Iron price keep their
            // previous values.
            Assert.Contains(warnings, w => w.Contains(report) && w.EndsWith("Last valid settings retained."));
            Assert.Equal(2f, BerserkerConfiguration.HitsPerWrathStage.Value);
            Assert.Equal(600, TradingCatalog.Current.Shop["Iron"].Price);
        }

        [Fact]
        public void TradingEditFromF1RewritesOneValueAndApplies()
        {
            Host.Start();
            var before = File.ReadAllText(Trading);

            // Changing Iron Price in F1 writes the new value back into trading.yml.
            Setting(OpenF1(), "Trading - Buy - Materials", "Iron Price").Entry.BoxedValue = 450;

            // The rewritten file differs from the old text only in the Iron price line.
            Assert.Equal(before.Replace("  Iron:\n    price: 600", "  Iron:\n    price: 450"), File.ReadAllText(Trading));
            Assert.Equal(450, TradingCatalog.Current.Shop["Iron"].Price);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TradingEditFromF1IsRefusedOnClientsAndOverExternalEdits(bool client)
        {
            Host.Start();
            var entry = Setting(OpenF1(), "Trading - Buy - Materials", "Iron Price").Entry;
            // The client case turns this instance into a client; the other case edits another
            // price on disk without letting a frame pass, so the F1 edit meets text it has not
            // loaded.
            if (client) ZNet.IsServerInstance = false;
            else File.WriteAllText(Trading, File.ReadAllText(Trading).Replace("price: 300", "price: 310"));
            var text = File.ReadAllText(Trading);
            try { entry.BoxedValue = 450; }
            finally { ZNet.IsServerInstance = true; }

            // The refused edit snaps the entry back to 600, leaves the file as it was just before
            // the edit, and keeps the catalog price.
            Assert.Equal(600, entry.BoxedValue);
            Assert.Equal(text, File.ReadAllText(Trading));
            Assert.Equal(600, TradingCatalog.Current.Shop["Iron"].Price);
        }

        [Fact]
        public void ClientTakesTradingFromTheServerPeerOnlyAndRestoresItsOwnOnLeaving()
        {
            Host.Start();
            // A peer with the local UID plays the server, so a routed RPC sent from the local UID
            // counts as coming from the server.
            var server = new ZNetPeer(ZNet.LocalUid, "server");
            ZNet.instance.GetPeers().Add(server);
            ZNet.IsServerInstance = false;
            try
            {
                // The server's trading text, with Iron at 450, applies on the client after a
                // frame.
                SendTrading(File.ReadAllText(Trading).Replace("  Iron:\n    price: 600", "  Iron:\n    price: 450"));
                EngineLoop.Frame();
                Assert.Equal(450, TradingCatalog.Current.Shop["Iron"].Price);

                // A package from a peer that is not the server is ignored, so the price stays 450.
                server.m_uid = ZNet.LocalUid + 1; // the package now comes from a peer that is not the server
                SendTrading(File.ReadAllText(Trading).Replace("  Iron:\n    price: 600", "  Iron:\n    price: 5"));
                Assert.Equal(450, TradingCatalog.Current.Shop["Iron"].Price);
            }
            finally { ZNet.IsServerInstance = true; ZNet.instance.GetPeers().Clear(); }
            EngineLoop.Frame();
            // After a frame the client is back on the price of 600 from its own trading.yml.
            Assert.Equal(600, TradingCatalog.Current.Shop["Iron"].Price);
        }

        [Fact]
        public void F1ListsBalanceAndTradingEntriesInRussianReadOnlyOnClients()
        {
            Host.Start();
            // In Russian, some category names carry both the English and the Russian text, and
            // trading entries get translated display names.
            Localization.instance.SetLanguage("Russian");
            try
            {
                var manager = OpenF1();
                var mine = manager._allSettings.Where(s => s.PluginInfo.GUID == HaldorExpansionPlugin.GUID).ToList();
                Assert.Contains(mine, s => s.Category == "Berserker Greataxe / Секира берсерка" && s.DispName == "Hits per Wrath stage");
                Assert.Contains(mine, s => s.Category == "Trading - Buy - Custom Items" && s.DispName == "Клятва Хель — Цена");
                // The plug-in's first four categories come in this fixed order.
                Assert.Equal(new[] { "Compatibility", "Trading UI", "Configuration", "Awakening / Пробуждение" },
                    manager._filteredSetings.Single(p => p.Info.GUID == HaldorExpansionPlugin.GUID).Categories.Take(4).Select(c => c.Name));
                // Entries that have a ReadOnly value are writable while this instance is the
                // server.
                var added = mine.Where(s => s.ReadOnly.HasValue).ToList();
                Assert.All(added, s => Assert.False(s.ReadOnly));

                // Turning the instance into a client makes all of them read-only after a frame.
                ZNet.IsServerInstance = false;
                EngineLoop.Frame();
                Assert.All(added, s => Assert.True(s.ReadOnly));
            }
            finally { Localization.instance.SetLanguage("English"); ZNet.IsServerInstance = true; }
        }

        /// <summary>Host.Start in a given config folder, with files written there before the loader runs.</summary>
        private static HaldorExpansionPlugin StartIn(string folder, params (string name, string text)[] files)
        {
            // Resets the engine loop, clears the loaded plug-in records and forgets the trading
            // catalog, so the next load starts from nothing.
            EngineLoop.Reset();
            Chainloader.PluginInfos.Clear();
            Host.ForgetCatalog();
            Paths.ConfigPath = folder;
            // Seed files are written before LoadPlugins, so the plug-in sees them on its first
            // read.
            foreach (var (name, text) in files) File.WriteAllText(Path.Combine(folder, name), text);
            // Loads Jotunn and the plug-in from their assemblies, then starts the world and runs
            // one frame.
            Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly.Location, typeof(HaldorExpansionPlugin).Assembly.Location);
            StandInWorld.Start();
            EngineLoop.Frame();
            return HaldorExpansionPlugin.Instance;
        }

        /// <summary>The player opens F1: the manager is loaded, the plug-in finds it on its next try (every 5 s), the list is built.</summary>
        private static ConfigurationManager.ConfigurationManager OpenF1()
        {
            var manager = (ConfigurationManager.ConfigurationManager)Chainloader.LoadPlugin(typeof(ConfigurationManager.ConfigurationManager));
            // A 100-second frame is far beyond the retry interval, so the plug-in has found the
            // manager before the list is built.
            EngineLoop.Frame(100f);
            manager.BuildSettingList();
            return manager;
        }

        private static ConfigurationManager.ConfigSettingEntry Setting(ConfigurationManager.ConfigurationManager manager, string category, string name) =>
            manager._allSettings.OfType<ConfigurationManager.ConfigSettingEntry>().Single(s => s.Category == category && s.DispName == name);

        /// <summary>What the server sends: its trading.yml text over TradingConfigV1.</summary>
        private static void SendTrading(string text)
        {
            var package = new ZPackage();
            package.Write(text);
            // The package goes to the local UID, which the calling test sets as the server peer's
            // UID.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.LocalUid, "TradingConfigV1", package);
        }

        private static List<string> Record(Action action)
        {
            var warnings = new List<string>();
            // Only Warning-level BepInEx log messages are collected.
            void Add(ManualLogSource source, LogLevel level, object data) { if (level == LogLevel.Warning) warnings.Add(data.ToString()); }
            ManualLogSource.LogWritten += Add;
            try { action(); }
            finally { ManualLogSource.LogWritten -= Add; }
            return warnings;
        }
    }
}
