using System;
using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HaldorExpansion.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HaldorExpansion.Tests
{
    /// <summary>Starts the plug-in as the host does: the loader loads Jotunn and the plug-in from their assemblies, then a world starts.</summary>
    internal static class Host
    {
        internal static string ConfigFolder { get; private set; }

        internal static HaldorExpansionPlugin Start(bool world = true)
        {
            EngineLoop.Reset();
            Chainloader.PluginInfos.Clear();
            ForgetCatalog();
            ConfigFolder = Path.Combine(Path.GetTempPath(), "he-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigFolder);
            Paths.ConfigPath = ConfigFolder;
            Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly.Location, typeof(HaldorExpansionPlugin).Assembly.Location);
            if (world) StandInWorld.Start();
            EngineLoop.Frame();
            return HaldorExpansionPlugin.Instance;
        }

        /// <summary>The built-in catalog is static and each start fills it: the game starts the plug-in once, the tests many times.</summary>
        internal static void ForgetCatalog()
        {
            foreach (var name in new[] { "Prices", "Keys" }) ((IDictionary)AccessTools.Field(typeof(TradingCatalog), name).GetValue(null)).Clear();
            TradingCatalog.Defaults.Shop.Clear();
            TradingCatalog.Defaults.Sell.Clear();
        }
    }
}
