// Small working replacement of Jotunn for this project (not Jotunn's code): the plug-in the loader
// starts before HaldorExpansion. Its Harmony postfixes on ObjectDB and ZNetScene hand each new
// world to the managers, which put the custom prefabs, items and recipes in and raise their events;
// one on Localization.SetupLanguage puts the mods' words for the new language in.
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        internal static Main Instance { get; private set; }
        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");

        // One set of patches per process, however many times the loader starts this plug-in.
        private static Harmony harmony;

        // The databases of the world being started; the start runs when both have awoken.
        private static ObjectDB startingDb;
        private static ZNetScene startingScene;

        private void Awake()
        {
            Instance = this;
            if (harmony != null) return;
            harmony = new Harmony(ModGuid);
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake)),
                postfix: new HarmonyMethod(typeof(Main), nameof(ObjectDBAwakePostfix)));
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB)),
                postfix: new HarmonyMethod(typeof(Main), nameof(ObjectDBCopyOtherDBPostfix)));
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Awake)),
                postfix: new HarmonyMethod(typeof(Main), nameof(ZNetSceneAwakePostfix)));
            harmony.Patch(AccessTools.Method(typeof(Localization), nameof(Localization.SetupLanguage)),
                postfix: new HarmonyMethod(typeof(Main), nameof(SetupLanguagePostfix)));
        }

        /// <summary>The game has set up a language: the mods' words for it go in again.</summary>
        private static void SetupLanguagePostfix() => LocalizationManager.Instance.GetLocalization().Apply();

        private void OnDestroy()
        {
            if (Instance != this) return;
            Instance = null;
            harmony?.UnpatchAll(ModGuid);
            harmony = null;
        }

        /// <summary>
        /// The custom items (and the recipes that resolve already) go in at once; recipes still
        /// waiting for items made during the world start are reported by the start itself.
        /// </summary>
        private static void ObjectDBAwakePostfix(ObjectDB __instance)
        {
            ItemManager.Instance.RegisterAll(__instance, reportUnresolved: false);
            startingDb = __instance;
            TryStartWorld();
        }

        private static void ZNetSceneAwakePostfix(ZNetScene __instance)
        {
            PrefabManager.Instance.RegisterAll(__instance);
            startingScene = __instance;
            TryStartWorld();
        }

        /// <summary>The main menu's copy of the database: the custom items go in, then OnItemsRegisteredFejd.</summary>
        private static void ObjectDBCopyOtherDBPostfix(ObjectDB __instance)
        {
            ItemManager.Instance.RegisterAll(__instance, reportUnresolved: true);
            Raise(ItemManager.ItemsRegisteredFejdHandlers, "ItemManager.OnItemsRegisteredFejd");
        }

        /// <summary>
        /// Runs from whichever of ObjectDB.Awake and ZNetScene.Awake comes second in a world start:
        /// the custom RPCs are registered, OnVanillaPrefabsAvailable is raised, the prefabs and items
        /// made by its handlers (and any still missing) go into ZNetScene and ObjectDB, recipes are
        /// resolved and added, OnItemsRegistered is raised, and the initial synchronization goes to
        /// the peers already connected.
        /// </summary>
        private static void TryStartWorld()
        {
            if (startingDb == null || startingScene == null) return;
            var db = startingDb;
            var scene = startingScene;
            startingDb = null;
            startingScene = null;

            NetworkManager.Instance.RegisterAll();
            Raise(PrefabManager.VanillaPrefabsAvailableHandlers, "PrefabManager.OnVanillaPrefabsAvailable");
            PrefabManager.Instance.RegisterAll(scene);
            ItemManager.Instance.RegisterAll(db, reportUnresolved: true);
            Raise(ItemManager.ItemsRegisteredHandlers, "ItemManager.OnItemsRegistered");
            SynchronizationManager.Instance.SendInitialSynchronizationToPeers();
        }

        /// <summary>Calls each handler in turn; one that throws is logged and the rest still run.</summary>
        internal static void Raise(Action handlers, string eventName)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Log.LogError("Error in a handler of " + eventName + ": " + e); }
            }
        }
    }
}
