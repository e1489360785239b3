// The host's part and no more: the loader loads Jotunn and the plug-in from their assemblies, the
// game stand-in starts a world, frames run, Haldor's store opens once, and the log is printed.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

var folder = AppContext.BaseDirectory;
Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
Chainloader.LoadPlugins(Path.Combine(folder, "Jotunn.dll"), Path.Combine(folder, "HaldorExpansion.dll"));
StandInWorld.Start();
EngineLoop.Run(60);
StandInWorld.OpenHaldorStore();
EngineLoop.Run(10);
System.Console.WriteLine("Haldor's store is " + (StoreGui.IsVisible() ? "open" : "closed") + " with " + StandInWorld.Haldor.GetAvailableItems().Count + " items.");
EngineLoop.Reset();
