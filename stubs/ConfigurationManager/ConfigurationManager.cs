// Plain stand-in of BepInEx ConfigurationManager (the F1 settings window) for this project: a
// plug-in that lists the loaded plug-ins' Config entries and groups them by plug-in and category.
// Nothing is drawn; only the members other plug-ins reach by reflection, and the entry a player edits.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace ConfigurationManager
{
    [BepInPlugin(GUID, "Configuration Manager", "18.0.0")]
    public class ConfigurationManager : BaseUnityPlugin
    {
        public const string GUID = "com.bepis.bepinex.configurationmanager";

        public List<SettingEntryBase> _allSettings = new List<SettingEntryBase>();
        public List<PluginSettingsData> _filteredSetings = new List<PluginSettingsData>();

        /// <summary>Runs when the window opens: one entry per setting of each loaded plug-in's Config, then the filtered list.</summary>
        public void BuildSettingList()
        {
            _allSettings = Chainloader.PluginInfos.Values.Where(i => i.Instance != null)
                .SelectMany(i => i.Instance.Config.Select(p => (SettingEntryBase)new ConfigSettingEntry(p.Value, i.Instance))).ToList();
            BuildFilteredSettingList();
        }

        /// <summary>Groups the settings by plug-in, then by category in name order.</summary>
        public void BuildFilteredSettingList()
        {
            _filteredSetings = _allSettings.GroupBy(s => s.PluginInfo).Select(p => new PluginSettingsData
            {
                Info = p.Key,
                Categories = p.GroupBy(s => s.Category).OrderBy(c => c.Key, System.StringComparer.Ordinal)
                    .Select(c => new PluginSettingsData.PluginSettingsGroupData { Name = c.Key, Settings = c.ToList() }).ToList(),
            }).ToList();
        }

        public sealed class PluginSettingsData
        {
            public BepInPlugin Info;
            public List<PluginSettingsGroupData> Categories;

            public sealed class PluginSettingsGroupData
            {
                public string Name;
                public List<SettingEntryBase> Settings;
            }
        }
    }

    public abstract class SettingEntryBase
    {
        public BepInPlugin PluginInfo { get; protected set; }
        public string Category { get; protected set; }
        public string DispName { get; protected internal set; }
        public bool? ReadOnly { get; protected set; }
    }

    public sealed class ConfigSettingEntry : SettingEntryBase
    {
        public ConfigSettingEntry(ConfigEntryBase entry, BaseUnityPlugin owner)
        {
            Entry = entry;
            PluginInfo = owner.Info.Metadata;
            Category = entry.Definition.Section;
            DispName = entry.Definition.Key;
        }

        public ConfigEntryBase Entry { get; }
    }
}
