// Small working replacement of Jotunn for this project (not Jotunn's code): the managers the
// plug-in calls, each a singleton doing its work against the game stand-in (ObjectDB, ZNetScene,
// ZRoutedRpc, Terminal, ZInput, Localization). Main's patches hand them each new world.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>Custom prefabs: clones kept out of the scene, put into each ZNetScene that awakes.</summary>
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised once per world start, when ObjectDB and ZNetScene hold the game's prefabs.</summary>
        public static event Action OnVanillaPrefabsAvailable;
        internal static Action VanillaPrefabsAvailableHandlers => OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private GameObject container;

        private PrefabManager() { }

        /// <summary>An inactive parent, so clones under it do not awake.</summary>
        private Transform Container
        {
            get
            {
                if (container == null)
                {
                    container = new GameObject("JotunnPrefabs");
                    container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(container);
                }
                return container.transform;
            }
        }

        /// <summary>Clones the prefab found by GetPrefab(baseName); null (logged) when there is none.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var source = GetPrefab(baseName);
            if (source == null)
            {
                Main.Log.LogWarning("Cannot clone \"" + baseName + "\" as \"" + name + "\": no prefab of that name.");
                return null;
            }
            return CreateClonedPrefab(name, source);
        }

        /// <summary>
        /// Clones the prefab under the inactive container (its components do not awake), names the
        /// clone and keeps it as a custom prefab. A live custom prefab of that name is returned as is.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A cloned prefab needs a name.", nameof(name));
            if (prefab == null)
            {
                Main.Log.LogWarning("Cannot clone a missing prefab as \"" + name + "\".");
                return null;
            }
            if (prefabs.TryGetValue(name, out var existing) && existing != null)
            {
                Main.Log.LogWarning("A custom prefab named \"" + name + "\" exists already; it is returned instead of a new clone.");
                return existing;
            }
            var clone = UnityEngine.Object.Instantiate(prefab, Container);
            clone.name = name;
            AddPrefab(clone);
            return clone;
        }

        /// <summary>A custom prefab first, then the current ZNetScene's, then the current ObjectDB's items.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (prefabs.TryGetValue(name, out var custom) && custom != null) return custom;
            var scene = ZNetScene.instance;
            if (scene != null && scene.GetPrefab(name) is GameObject fromScene && fromScene != null) return fromScene;
            var db = ObjectDB.instance;
            if (db != null && db.GetItemPrefab(name) is GameObject fromDb && fromDb != null) return fromDb;
            return null;
        }

        /// <summary>Keeps the prefab (replacing a destroyed one of its name) and adds it to a live ZNetScene now.</summary>
        internal bool AddPrefab(GameObject prefab)
        {
            if (prefab == null) return false;
            if (prefabs.TryGetValue(prefab.name, out var existing) && existing != null && existing != prefab)
            {
                Main.Log.LogWarning("A custom prefab named \"" + prefab.name + "\" exists already; the new one is not added.");
                return false;
            }
            prefabs[prefab.name] = prefab;
            var scene = ZNetScene.instance;
            if (scene != null) AddToScene(scene, prefab);
            return true;
        }

        /// <summary>Puts every live custom prefab into the scene's lists; destroyed ones are forgotten.</summary>
        internal void RegisterAll(ZNetScene scene)
        {
            foreach (var pair in prefabs.ToList())
            {
                if (pair.Value == null) prefabs.Remove(pair.Key);
                else AddToScene(scene, pair.Value);
            }
        }

        private static void AddToScene(ZNetScene scene, GameObject prefab)
        {
            int hash = prefab.name.GetStableHashCode();
            if (scene.m_namedPrefabs.TryGetValue(hash, out var present) && present != null)
            {
                if (present != prefab)
                    Main.Log.LogWarning("ZNetScene already has a prefab named \"" + prefab.name + "\"; the custom one is not added.");
                return;
            }
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[hash] = prefab;
        }
    }

    /// <summary>Custom items and recipes, put into each ObjectDB that awakes.</summary>
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Raised in each world start after the custom items and recipes are in ObjectDB.</summary>
        public static event Action OnItemsRegistered;
        /// <summary>Raised after the main menu's ObjectDB copy (ObjectDB.CopyOtherDB) got the custom items.</summary>
        public static event Action OnItemsRegisteredFejd;
        internal static Action ItemsRegisteredHandlers => OnItemsRegistered;
        internal static Action ItemsRegisteredFejdHandlers => OnItemsRegisteredFejd;

        private readonly List<CustomItem> items = new List<CustomItem>();
        private readonly List<CustomRecipe> recipes = new List<CustomRecipe>();

        private ItemManager() { }

        /// <summary>
        /// Keeps the item and its prefab (for ZNetScene); a live ObjectDB gets it now. False when the
        /// item has no ItemDrop or a live item of that name exists.
        /// </summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || customItem.ItemPrefab == null || customItem.ItemDrop == null)
            {
                Main.Log.LogWarning("An item without a prefab or ItemDrop is not added.");
                return false;
            }
            items.RemoveAll(i => i.ItemPrefab == null);
            if (items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Main.Log.LogWarning("An item named \"" + customItem.ItemPrefab.name + "\" was added already.");
                return false;
            }
            items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            var db = ObjectDB.instance;
            if (db != null) AddToObjectDB(db, customItem.ItemPrefab);
            return true;
        }

        /// <summary>The added item of that prefab name whose prefab still exists, else null.</summary>
        public CustomItem GetItem(string itemName) =>
            items.FirstOrDefault(i => i.ItemPrefab != null && i.ItemPrefab.name == itemName);

        /// <summary>Keeps the recipe (one per name); a live ObjectDB gets it now, if its items resolve.</summary>
        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe?.Recipe == null) return false;
            if (GetRecipe(customRecipe.Recipe.name) != null)
            {
                Main.Log.LogWarning("A recipe named \"" + customRecipe.Recipe.name + "\" was added already.");
                return false;
            }
            recipes.Add(customRecipe);
            var db = ObjectDB.instance;
            if (db != null) AddToObjectDB(db, customRecipe, true);
            return true;
        }

        public CustomRecipe GetRecipe(string recipeName) =>
            recipes.FirstOrDefault(r => r.Recipe != null && r.Recipe.name == recipeName);

        /// <summary>Adds the prefab to the current ObjectDB's items when it is not there, and refreshes its lookup.</summary>
        public void RegisterItemInObjectDB(GameObject prefab)
        {
            var db = ObjectDB.instance;
            if (db == null)
            {
                Main.Log.LogWarning("No ObjectDB to register \"" + (prefab != null ? prefab.name : "null") + "\" in.");
                return;
            }
            if (prefab == null) return;
            AddToObjectDB(db, prefab);
        }

        /// <summary>
        /// Every live custom item, then every recipe whose references resolve, into the database;
        /// reportUnresolved logs the recipes that wait for a missing item.
        /// </summary>
        internal void RegisterAll(ObjectDB db, bool reportUnresolved)
        {
            items.RemoveAll(i => i.ItemPrefab == null);
            foreach (var item in items) AddToObjectDB(db, item.ItemPrefab);
            foreach (var recipe in recipes) AddToObjectDB(db, recipe, reportUnresolved);
        }

        private static void AddToObjectDB(ObjectDB db, GameObject prefab)
        {
            var present = db.GetItemPrefab(prefab.name);
            if (present != null)
            {
                if (present != prefab)
                    Main.Log.LogWarning("ObjectDB already has an item named \"" + prefab.name + "\"; the custom one is not added.");
                return;
            }
            db.m_items.Add(prefab);
            db.UpdateRegisters();
        }

        private static void AddToObjectDB(ObjectDB db, CustomRecipe recipe, bool report)
        {
            if (!recipe.Resolve(db, ZNetScene.instance, report)) return;
            if (!db.m_recipes.Contains(recipe.Recipe)) db.m_recipes.Add(recipe.Recipe);
        }
    }

    /// <summary>Jotunn console commands, each made into a game console command.</summary>
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        private readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

        private CommandManager() { }

        /// <summary>
        /// Registers the command with the game's console: typing its name runs Run with the words
        /// after it and the console. A later command of the same name replaces the earlier one.
        /// </summary>
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name) || cmd.Name.Contains(" "))
            {
                Main.Log.LogWarning("A console command needs a name without spaces.");
                return;
            }
            if (commands.ContainsKey(cmd.Name))
                Main.Log.LogWarning("Console command \"" + cmd.Name + "\" was added already; the new one replaces it.");
            commands[cmd.Name] = cmd;
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => RunCommand(cmd, args),
                isCheat: cmd.IsCheat, isNetwork: cmd.IsNetwork, onlyServer: cmd.OnlyServer,
                optionsFetcher: () => cmd.CommandOptionList());
        }

        private static void RunCommand(ConsoleCommand cmd, Terminal.ConsoleEventArgs args)
        {
            try { cmd.Run(args.Args.Skip(1).ToArray(), args.Context); }
            catch (Exception e)
            {
                Main.Log.LogError("Console command \"" + cmd.Name + "\" failed: " + e);
                args.Context?.AddString("Error running " + cmd.Name + ": " + e.Message);
            }
        }
    }

    /// <summary>Named RPCs carrying a ZPackage, routed through the game's ZRoutedRpc.</summary>
    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();

        private readonly Dictionary<string, CustomRPC> rpcs = new Dictionary<string, CustomRPC>();

        private NetworkManager() { }

        /// <summary>
        /// Makes the RPC: on delivery the server handler runs where ZNet is the server, else the
        /// client handler. A later RPC of the same name replaces the earlier one.
        /// </summary>
        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("An RPC needs a name.", nameof(name));
            if (rpcs.ContainsKey(name)) Main.Log.LogWarning("RPC \"" + name + "\" was added already; the new one replaces it.");
            var rpc = new CustomRPC(name, serverReceive, clientReceive);
            rpcs[name] = rpc;
            rpc.EnsureRegistered();
            return rpc;
        }

        /// <summary>Registers every RPC with the current ZRoutedRpc (done at each world start).</summary>
        internal void RegisterAll()
        {
            foreach (var rpc in rpcs.Values) rpc.EnsureRegistered();
        }
    }

    /// <summary>Configuration taking part in server synchronization, and what joining peers get first.</summary>
    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        private readonly List<ConfigFile> customConfigs = new List<ConfigFile>();
        private readonly Dictionary<string, (CustomRPC rpc, Func<ZPackage> package)> initialSynchronizations =
            new Dictionary<string, (CustomRPC, Func<ZPackage>)>();

        private SynchronizationManager() { }

        /// <summary>Keeps the file (one per path; a later one replaces the earlier) among the synchronized configurations.</summary>
        public void RegisterCustomConfig(ConfigFile customFile)
        {
            if (customFile == null) return;
            customConfigs.RemoveAll(c => c.ConfigFilePath == customFile.ConfigFilePath);
            customConfigs.Add(customFile);
        }

        /// <summary>Keeps the RPC and its package maker: the server sends the package to each peer it greets.</summary>
        public void AddInitialSynchronization(CustomRPC rpc, Func<ZPackage> packageFunc)
        {
            if (rpc == null || packageFunc == null) return;
            initialSynchronizations[rpc.Name] = (rpc, packageFunc);
        }

        /// <summary>Where this process is the server, each connected peer gets every initial package.</summary>
        internal void SendInitialSynchronizationToPeers()
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer()) return;
            foreach (var peer in net.GetPeers().ToList())
            foreach (var sync in initialSynchronizations.Values)
            {
                try { sync.rpc.SendPackage(peer.m_uid, sync.package()); }
                catch (Exception e) { Main.Log.LogError("Initial synchronization " + sync.rpc.Name + " to peer " + peer.m_uid + " failed: " + e); }
            }
        }
    }

    /// <summary>The mod's translations.</summary>
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization localization = new CustomLocalization();
        private LocalizationManager() { }
        public CustomLocalization GetLocalization() => localization;
    }

    /// <summary>Mod key bindings, registered as game input buttons.</summary>
    public class InputManager
    {
        public static InputManager Instance { get; } = new InputManager();

        private readonly Dictionary<string, (ButtonConfig button, EventHandler rebind)> buttons =
            new Dictionary<string, (ButtonConfig, EventHandler)>();

        private InputManager() { }

        /// <summary>
        /// Registers ZInput button Name with the config entry's key (else Key), and registers it again
        /// whenever the entry changes. A later button of the same name replaces the earlier one
        /// (buttons are keyed by name alone; modGuid names the owner in the log).
        /// </summary>
        public void AddButton(string modGuid, ButtonConfig buttonConfig)
        {
            if (buttonConfig == null || string.IsNullOrEmpty(buttonConfig.Name))
            {
                Main.Log.LogWarning("A button needs a name.");
                return;
            }
            if (buttons.TryGetValue(buttonConfig.Name, out var earlier))
            {
                Main.Log.LogWarning("Button \"" + buttonConfig.Name + "\" was added already; the one from " + modGuid + " replaces it.");
                if (earlier.button.Config != null) earlier.button.Config.SettingChanged -= earlier.rebind;
            }
            EventHandler rebind = (_, __) => Bind(buttonConfig);
            if (buttonConfig.Config != null) buttonConfig.Config.SettingChanged += rebind;
            buttons[buttonConfig.Name] = (buttonConfig, rebind);
            Bind(buttonConfig);
        }

        private static void Bind(ButtonConfig button) => ZInput.instance.AddButton(button.Name, button.CurrentKey);
    }
}
