// Small working replacement of Jotunn for this project (not Jotunn's code): the things handed to
// the managers (custom items, recipes, RPCs, console commands and translations).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>An item prefab (with an ItemDrop) for ItemManager to put into ObjectDB and ZNetScene.</summary>
    public class CustomItem
    {
        /// <summary>
        /// fixReference asks for placeholder references to be swapped for the game's prefabs; this
        /// replacement makes no placeholders, so the prefab is taken as it is either way.
        /// </summary>
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
    }

    /// <summary>
    /// A recipe described by item and station names. The Recipe exists from the start; its item,
    /// station and requirement references are looked up each time ItemManager registers it.
    /// </summary>
    public class CustomRecipe
    {
        private readonly RecipeConfig config;
        private readonly RequirementConfig[] requirementConfigs;

        public CustomRecipe(RecipeConfig recipeConfig)
        {
            config = recipeConfig ?? throw new ArgumentNullException(nameof(recipeConfig));
            requirementConfigs = (recipeConfig.Requirements ?? new RequirementConfig[0]).Where(r => r != null).ToArray();
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = string.IsNullOrEmpty(recipeConfig.Name) ? "Recipe_" + recipeConfig.Item : recipeConfig.Name;
            recipe.m_amount = recipeConfig.Amount;
            recipe.m_enabled = recipeConfig.Enabled;
            recipe.m_minStationLevel = recipeConfig.MinStationLevel;
            recipe.m_resources = requirementConfigs.Select(r => new Piece.Requirement
            {
                m_amount = r.Amount,
                m_amountPerLevel = r.AmountPerLevel,
                m_recover = r.Recover,
            }).ToArray();
            Recipe = recipe;
        }

        public Recipe Recipe { get; }

        /// <summary>
        /// Points the recipe at the database's ItemDrops and the scene's crafting stations (none when
        /// the scene has no such station). False when the item or a requirement is missing (logged
        /// when report is set).
        /// </summary>
        internal bool Resolve(ObjectDB db, ZNetScene scene, bool report)
        {
            var item = FindItem(db, config.Item);
            if (item == null)
            {
                if (report) Main.Log.LogWarning("Recipe " + Recipe.name + ": item \"" + config.Item + "\" is not in ObjectDB; the recipe waits.");
                return false;
            }
            var resources = new ItemDrop[requirementConfigs.Length];
            for (int i = 0; i < requirementConfigs.Length; i++)
            {
                resources[i] = FindItem(db, requirementConfigs[i].Item);
                if (resources[i] == null)
                {
                    if (report) Main.Log.LogWarning("Recipe " + Recipe.name + ": requirement \"" + requirementConfigs[i].Item + "\" is not in ObjectDB; the recipe waits.");
                    return false;
                }
            }
            Recipe.m_item = item;
            for (int i = 0; i < resources.Length; i++) Recipe.m_resources[i].m_resItem = resources[i];
            Recipe.m_craftingStation = FindStation(scene, config.CraftingStation);
            Recipe.m_repairStation = FindStation(scene, config.RepairStation);
            return true;
        }

        private static ItemDrop FindItem(ObjectDB db, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var prefab = db.GetItemPrefab(name);
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        private static CraftingStation FindStation(ZNetScene scene, string name)
        {
            if (string.IsNullOrEmpty(name) || scene == null) return null;
            var prefab = scene.GetPrefab(name);
            return prefab != null ? prefab.GetComponent<CraftingStation>() : null;
        }
    }

    /// <summary>
    /// A named RPC carrying one ZPackage, registered on the game's ZRoutedRpc. On delivery the
    /// server handler runs where ZNet is the server, else the client handler, as a coroutine.
    /// </summary>
    public class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

        private readonly CoroutineHandler onServerReceive;
        private readonly CoroutineHandler onClientReceive;
        private ZRoutedRpc registeredWith;

        internal CustomRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
        {
            Name = name;
            onServerReceive = serverReceive;
            onClientReceive = clientReceive;
        }

        public string Name { get; }

        /// <summary>Registers the receiver on the current ZRoutedRpc, once per instance of it.</summary>
        internal void EnsureRegistered()
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null || ReferenceEquals(routed, registeredWith)) return;
            routed.Register<ZPackage>(Name, Receive);
            registeredWith = routed;
        }

        public void SendPackage(long target, ZPackage package)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            EnsureRegistered();
            if (ZRoutedRpc.instance == null)
            {
                Main.Log.LogWarning("RPC " + Name + " cannot be sent: there is no ZRoutedRpc (no world).");
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Name, package);
        }

        /// <summary>Sends the package to each peer in the list (none: nothing is sent).</summary>
        public void SendPackage(List<ZNetPeer> peers, ZPackage package)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            if (peers == null) return;
            foreach (var peer in peers.ToList())
                if (peer != null) SendPackage(peer.m_uid, package);
        }

        private void Receive(long sender, ZPackage package)
        {
            var net = ZNet.instance;
            if (net == null)
            {
                Main.Log.LogWarning("RPC " + Name + " received without ZNet; dropped.");
                return;
            }
            var handler = net.IsServer() ? onServerReceive : onClientReceive;
            var routine = handler?.Invoke(sender, package);
            if (routine == null) return;
            var main = Main.Instance;
            if (main != null && main.isActiveAndEnabled) main.StartCoroutine(routine);
            else RunToEnd(routine);
        }

        /// <summary>
        /// Without Main to run coroutines, steps the routine (and routines it yields) to the end at
        /// once; waits it yields are not waited for.
        /// </summary>
        private void RunToEnd(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            try
            {
                while (stack.Count > 0)
                {
                    var top = stack.Peek();
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    if (top.Current is IEnumerator nested) stack.Push(nested);
                }
            }
            catch (Exception e) { Main.Log.LogError("RPC " + Name + " handler failed: " + e); }
        }
    }

    /// <summary>A console command; CommandManager makes the game's console run it by Name.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public virtual bool IsNetwork => false;
        public virtual bool OnlyServer => false;

        /// <summary>Runs with the words typed after the command's name and the console it was typed in.</summary>
        public abstract void Run(string[] args, Terminal terminal);

        /// <summary>Words the console offers after the name; none unless a command lists some.</summary>
        public virtual List<string> CommandOptionList() => new List<string>();
    }

    /// <summary>A mod's translations by language: the selected language's words go into the game's Localization, English words fill in the rest.</summary>
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>();
        public void AddTranslation(string language, Dictionary<string, string> tokenValue)
        {
            if (!translations.TryGetValue(language, out var words)) translations[language] = words = new Dictionary<string, string>();
            foreach (var pair in tokenValue) words[pair.Key] = pair.Value;
            Apply();
        }

        /// <summary>Puts the English words, then the selected language's over them, into the game's Localization; Main runs it again whenever the game sets up a language.</summary>
        internal void Apply()
        {
            var game = Localization.instance;
            foreach (var language in new[] { "English", game.GetSelectedLanguage() })
                if (translations.TryGetValue(language, out var words))
                    foreach (var pair in words) game.AddWord(pair.Key, pair.Value);
        }
    }
}
