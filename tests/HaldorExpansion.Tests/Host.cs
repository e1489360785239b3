using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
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
            ConfigFolder = Path.Combine(Path.GetTempPath(), "he-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigFolder);
            Paths.ConfigPath = ConfigFolder;
            Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly.Location, typeof(HaldorExpansionPlugin).Assembly.Location);
            if (world) StandInWorld.Start();
            EngineLoop.Frame();
            return HaldorExpansionPlugin.Instance;
        }
    }
}
