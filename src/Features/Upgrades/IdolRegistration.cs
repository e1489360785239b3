/*
 * Builds and registers the mod's own upgrade idol item, modelled on the game's existing upgrade
 * resource, and adds two console commands that sample loot without spawning anything. EnsureReady
 * scans every recipe's upgrader resources to record native idol prefab names and takes the first
 * one as its source. It then creates or reuses a Jotunn clone, gives it its own copy of the
 * source's shared data and upgrade odds, and makes sure ObjectDB can resolve it. Prefab and
 * ItemDrop are set only after all of that succeeds, and the other upgrade code compares against
 * them. The test commands save UnityEngine.Random.state first and restore it afterwards, so
 * sampling leaves the game's random sequence unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HaldorExpansion.Integration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Random = UnityEngine.Random;

namespace HaldorExpansion.Features.Upgrades
{
    internal static class IdolRegistration
    {
        internal const string PrefabName = "valrator_he_idol";
        internal const string ItemKey = "$item_valrator_he_idol";
        internal const string DescriptionKey = "$item_valrator_he_idol_desc";
        internal const string LoreKey = "$item_valrator_he_idol_lore";
        internal static GameObject Prefab;
        internal static ItemDrop ItemDrop;
        internal static Sprite NativeIcon;
        /// <summary>
        /// MemberwiseClone is protected, so it is reached by reflection. It gives the clone its own
        /// SharedData instance, which Configure can then change while the source object stays
        /// untouched.
        /// </summary>
        private static readonly MethodInfo CloneShared = typeof(object).GetMethod(
            "MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// UpdateRegisters rebuilds ObjectDB's lookup tables. It is invoked when the prefab is
        /// already in m_items but GetItemPrefab cannot resolve it yet.
        /// </summary>
        private static readonly MethodInfo UpdateRegisters = typeof(ObjectDB).GetMethod(
            "UpdateRegisters", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Prefab names of every upgrader resource found in the recipes, except the mod's own idol,
        /// compared ordinally. EnsureReady fills it and IsNativeIdol reads it.
        /// </summary>
        private static readonly HashSet<string> NativeIdols = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Stops the two console commands from being added again when EnsureReady runs more than
        /// once.
        /// </summary>
        private static bool diagnosticRegistered;

        internal static bool IsNativeIdol(GameObject prefab)
        {
            return prefab != null && NativeIdols.Contains(prefab.name);
        }

        /// <summary>
        /// Returns false until ObjectDB has recipes and at least one upgrader resource exists. It
        /// may be called again, and each call repeats the scan and the configuration.
        /// </summary>
        internal static bool EnsureReady()
        {
            var database = ObjectDB.instance;
            if (database?.m_recipes == null || database.m_recipes.Count == 0) return false;
            try
            {
                // Cleared first so the set reflects only the current database's recipes.
                NativeIdols.Clear();
                ItemDrop source = null;
                foreach (var recipe in database.m_recipes)
                {
                    if (recipe == null || recipe.m_resources == null) continue;
                    foreach (var req in recipe.m_resources)
                    {
                        var item = req?.m_resItem;
                        // The mod's own idol is skipped so it is neither counted as native nor
                        // chosen as its own source.
                        if (item == null || !req.m_upgraderResource || item.gameObject.name == PrefabName) continue;
                        NativeIdols.Add(item.gameObject.name);
                        if (source == null) source = item;
                    }
                }
                if (source == null) return false;
                NativeIcon = source.m_itemData.GetIcon();

                // Reuses a prefab already registered under this name, so a later call does not
                // clone a second time.
                var clone = ItemPrefabLookup.Registered(PrefabName);
                if (clone == null)
                {
                    clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source.gameObject.name);
                    if (clone == null) return false;
                    var drop = clone.GetComponent<ItemDrop>();
                    if (drop == null) return false;
                    drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)CloneShared.Invoke(
                        source.m_itemData.m_shared, null);
                    Configure(drop, source, clone);
                    AdamantineIdolAppearance.Apply(clone, NativeIcon, false);
                    // If Jotunn refuses the item, nothing is published and the call reports
                    // failure.
                    if (!ItemManager.Instance.AddItem(new CustomItem(clone, false))) return false;
                }
                var configured = clone.GetComponent<ItemDrop>();
                if (configured == null) return false;
                // Configure runs again even on a reused clone, so name keys, price and odds follow
                // the current source and settings.
                Configure(configured, source, clone);
                // What happens depends on what ObjectDB already holds. If the item is in m_items
                // but cannot be resolved, only the registers are rebuilt; if it is absent, it is
                // registered through Jotunn.
                if (database.GetItemPrefab(PrefabName) == null)
                {
                    if (database.m_items.Exists(candidate => candidate != null &&
                                                             candidate.name == PrefabName))
                    {
                        UpdateRegisters.Invoke(database, null);
                    }
                    else ItemManager.Instance.RegisterItemInObjectDB(clone);
                }

                // Set last, so other code sees only a fully configured prefab.
                Prefab = clone;
                ItemDrop = configured;
                if (!diagnosticRegistered)
                {
                    CommandManager.Instance.AddConsoleCommand(new LootTestCommand());
                    CommandManager.Instance.AddConsoleCommand(new MobLootTestCommand());
                    diagnosticRegistered = true;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into a false result.
                HaldorExpansionPlugin.Log?.LogError($"[Upgrades] Idol registration failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Sets the localisation keys and a price read through SellPriceConfiguration for this
        /// prefab name. It copies upgrade chance, break chance and returned-ingredient amount from
        /// the source, so the idol uses the native idol's odds. It also points m_dropPrefab at the
        /// clone so item instances map back to it.
        /// </summary>
        private static void Configure(ItemDrop drop, ItemDrop source, GameObject prefab)
        {
            var shared = drop.m_itemData.m_shared;
            var sourceShared = source.m_itemData.m_shared;
            shared.m_name = ItemKey;
            shared.m_description = DescriptionKey;
            shared.m_value = HaldorExpansion.Configuration.SellPriceConfiguration
                .GetConfiguredHaldorSellPrice(PrefabName, 300);
            shared.m_upgradeChance = sourceShared.m_upgradeChance;
            shared.m_breakChance = sourceShared.m_breakChance;
            shared.m_breakReturnIngreientsAmount = sourceShared.m_breakReturnIngreientsAmount;
            drop.m_itemData.m_dropPrefab = prefab;
        }

        private sealed class LootTestCommand : ConsoleCommand
        {
            public override string Name { get { return "he_idoltest"; } }
            public override string Help
            { get { return "[HE TEST] he_idoltest [1..5000 rolls per chest] [prefab filter]; no items spawned."; } }
            public override void Run(string[] args, Terminal terminal)
            {
                int rolls = 1000;
                // Accepts zero, one or two arguments; a first argument must parse as a roll count
                // from 1 to 5000, or help is printed. The default of 1000 applies only when no
                // argument is given.
                if (args.Length > 2 || (args.Length != 0 &&
                    (!int.TryParse(args[0], out rolls) || rolls < 1 || rolls > 5000)))
                { terminal?.AddString(Help); return; }
                if (ZNetScene.instance == null || Prefab == null)
                { terminal?.AddString("[HE Idol Test] Enter a world first."); return; }

                // An empty filter matches every prefab, because IndexOf with an empty string
                // returns 0.
                var filter = args.Length > 1 ? args[1] : "";
                // Random.state is saved so the rolls below do not change the game's random
                // sequence. The finally block restores it even after an exception.
                var bank = Random.state;
                int sources = 0;
                try
                {
                    var tested = new HashSet<GameObject>();
                    foreach (var prefab in ZNetScene.instance.m_prefabs)
                    {
                        // tested.Add rejects duplicates, so a prefab listed twice in m_prefabs is
                        // sampled only once.
                        if (prefab == null || !tested.Add(prefab) || prefab.name.IndexOf(
                            filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        var drops = prefab.GetComponent<Container>()?.m_defaultItems;
                        // Only containers whose default drop table includes a native idol are
                        // tested.
                        if (drops?.m_drops == null || !drops.m_drops.Exists(
                            drop => IsNativeIdol(drop.m_item))) continue;
                        sources++;
                        int none = 0, vanilla = 0, custom = 0, both = 0;
                        for (int i = 0; i < rolls; i++)
                        {
                            bool sawVanilla = false, sawCustom = false;
                            // GetDropListItems is patched by IdolItemLootPatch, so each roll
                            // includes whatever IdolLoot appends. Each roll lands in exactly one
                            // bucket; a roll yielding only the mod's idol, for example, counts as
                            // custom-only.
                            foreach (var item in drops.GetDropListItems())
                            {
                                if (item == null || item.m_stack <= 0) continue;
                                sawVanilla |= IsNativeIdol(item.m_dropPrefab);
                                sawCustom |= ReferenceEquals(item.m_dropPrefab, Prefab);
                            }
                            if (sawVanilla && sawCustom) both++;
                            else if (sawVanilla) vanilla++;
                            else if (sawCustom) custom++;
                            else none++;
                        }
                        var line = $"[HE Idol Test] {prefab.name}: rolls={rolls} none={none} " +
                                   $"vanilla-only={vanilla} custom-only={custom} both={both}";
                        terminal?.AddString(line);
                        HaldorExpansionPlugin.Log?.LogInfo(line);
                    }
                    terminal?.AddString($"[HE Idol Test] Sources tested: {sources}. No items spawned. " +
                                        "Counts are random samples, not guaranteed drop rates.");
                }
                catch (Exception ex)
                {
                    terminal?.AddString($"[HE Idol Test] Failed: {ex.Message}");
                    HaldorExpansionPlugin.Log?.LogWarning($"[HE Idol Test] {ex}");
                }
                finally { Random.state = bank; }
            }
        }

        private sealed class MobLootTestCommand : ConsoleCommand
        {
            public override string Name { get { return "he_idolmobtest"; } }
            public override string Help
            { get { return "[HE TEST] he_idolmobtest; check CharacterDrop idol compatibility (no world drops)."; } }
            public override void Run(string[] args, Terminal terminal)
            {
                if (args.Length != 0)
                { terminal?.AddString(Help); return; }
                if (ZNetScene.instance?.m_prefabs == null || ObjectDB.instance?.m_recipes == null || Prefab == null)
                { terminal?.AddString("[HE Idol Mob Test] Enter a world first."); return; }

                // Takes the first native idol found as an upgrader resource to build the test
                // drop.
                GameObject nativeIdol = null;
                foreach (var recipe in ObjectDB.instance.m_recipes)
                {
                    if (recipe?.m_resources == null) continue;
                    foreach (var req in recipe.m_resources)
                    {
                        var item = req?.m_resItem;
                        if (req == null || !req.m_upgraderResource || item == null ||
                            !IsNativeIdol(item.gameObject)) continue;
                        nativeIdol = item.gameObject;
                        break;
                    }
                    if (nativeIdol != null) break;
                }
                if (nativeIdol == null)
                { terminal?.AddString("[HE Idol Mob Test] FAIL: native idol resource not found."); return; }

                // Prefer known live vanilla drops, then any monster with a drop table.
                CharacterDrop source = null;
                string sourceName = null;
                // The named creatures are tried in order and used only if they have a non-empty
                // drop table. The general scan below stops at once when one of them was found.
                foreach (var candidate in new[] { "Greydwarf", "Boar", "Neck" })
                {
                    foreach (var prefab in ZNetScene.instance.m_prefabs)
                    {
                        if (prefab == null || prefab.name != candidate) continue;
                        var drop = prefab.GetComponent<CharacterDrop>();
                        if (drop?.m_drops == null || drop.m_drops.Count == 0) continue;
                        source = drop;
                        sourceName = prefab.name;
                        break;
                    }
                    if (source != null) break;
                }
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    if (source != null) break;
                    if (prefab == null) continue;
                    var drop = prefab.GetComponent<CharacterDrop>();
                    if (drop?.m_drops == null || drop.m_drops.Count == 0) continue;
                    source = drop;
                    sourceName = prefab.name;
                    break;
                }
                if (source == null)
                { terminal?.AddString("[HE Idol Mob Test] FAIL: no creature CharacterDrop prefab found."); return; }

                // The creature's real drop list is swapped for a single guaranteed native idol.
                // The finally block puts it back and restores Random.state, so the live table and
                // random sequence are unchanged even if GenerateDropList throws.
                var originalDrops = source.m_drops;
                var testDrops = new List<CharacterDrop.Drop>
                {
                    new CharacterDrop.Drop
                    {
                        m_prefab = nativeIdol,
                        m_amountMin = 1,
                        m_amountMax = 1,
                        m_chance = 1f,
                        m_onePerPlayer = false,
                        m_levelMultiplier = false,
                        m_dontScale = true
                    }
                };
                var bank = Random.state;
                List<KeyValuePair<GameObject, int>> list = null;
                Exception error = null;
                try
                {
                    source.m_drops = testDrops;
                    list = source.GenerateDropList();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    source.m_drops = originalDrops;
                    Random.state = bank;
                }
                if (error != null)
                {
                    var failed = $"[HE Idol Mob Test] FAIL: {sourceName} GenerateDropList threw " +
                                 $"{error.GetType().Name}: {error.Message}; original table restored.";
                    terminal?.AddString(failed);
                    HaldorExpansionPlugin.Log?.LogWarning($"{failed} {error}");
                    return;
                }

                // Sums the quantities of native and mod idols in the generated list.
                // GenerateDropList is patched by IdolCharacterLootPatch, which is where any mod
                // idols come from.
                int vanilla = 0, custom = 0;
                if (list != null)
                    foreach (var entry in list)
                    {
                        if (ReferenceEquals(entry.Key, nativeIdol)) vanilla += entry.Value;
                        if (ReferenceEquals(entry.Key, Prefab)) custom += entry.Value;
                    }
                bool restored = ReferenceEquals(originalDrops, source.m_drops);
                float rate = Game.m_resourceRate;
                // The expected mod-idol range scales with Game.m_resourceRate. At rate 1 it is
                // 0..3; at rate 1.5 it is 1..5, since floor(1.5) = 1 and ceiling(4.5) = 5.
                int expectedMin = Math.Max(0, (int)Math.Floor(rate));
                int expectedMax = Math.Max(expectedMin, (int)Math.Ceiling(3f * rate));
                // A pass needs exactly one native idol from the guaranteed test drop, a mod idol
                // count inside that range, and the original drop table back in place.
                bool pass = vanilla == 1 && custom >= expectedMin &&
                            custom <= expectedMax && restored;
                var lineCopy = $"[HE Idol Mob Test] {(pass ? "PASS" : "FAIL")}: creature={sourceName} " +
                               $"vanilla={vanilla} custom={custom} expected={expectedMin}.." +
                               $"{expectedMax} resourceRate={rate} restored={restored}. No world items spawned.";
                terminal?.AddString(lineCopy);
                if (pass) HaldorExpansionPlugin.Log?.LogInfo(lineCopy);
                else HaldorExpansionPlugin.Log?.LogWarning(lineCopy);
            }
        }
    }
}
