// Small working replacement of BepInEx for this project: the loader step that finds plug-in
// classes in assemblies, gives each its own GameObject and records it by GUID.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Loaded plug-ins by GUID (tests may add their own entries).</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static List<BaseUnityPlugin> LoadPlugins(params string[] assemblyPaths) =>
            LoadPlugins(assemblyPaths.Select(Assembly.LoadFrom).ToArray());

        /// <summary>Loads every non-abstract BaseUnityPlugin class with [BepInPlugin], in the assemblies' type order.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(params Assembly[] assemblies)
        {
            var loaded = new List<BaseUnityPlugin>();
            foreach (var assembly in assemblies)
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                {
                    if (type.IsAbstract || !type.IsSubclassOf(typeof(BaseUnityPlugin))
                        || !type.IsDefined(typeof(BepInPlugin), false)) continue;
                    var plugin = LoadPlugin(type);
                    if (plugin != null) loaded.Add(plugin);
                }
            }
            return loaded;
        }

        /// <summary>
        /// Records the plug-in's PluginInfo, then creates a GameObject named after the plug-in,
        /// keeps it across scenes and adds the plug-in as its component (which runs Awake).
        /// A plug-in that fails to load is logged and left out of PluginInfos.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            if (metadata == null) throw new ArgumentException(pluginType.FullName + " has no [BepInPlugin] attribute.", nameof(pluginType));
            var info = new PluginInfo { Metadata = metadata, Location = pluginType.Assembly.Location };
            PluginInfos[metadata.GUID] = info;
            try
            {
                Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                var host = new UnityEngine.GameObject(metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(host);
                return (BaseUnityPlugin)host.AddComponent(pluginType); // its constructor set info.Instance
            }
            catch (Exception e)
            {
                PluginInfos.Remove(metadata.GUID);
                Log.LogError("Error loading [" + metadata.Name + "]: " + e);
                return null;
            }
        }
    }
}
