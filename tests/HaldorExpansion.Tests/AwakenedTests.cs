/*
 * Tests awakened artifacts, Haldor and Adamantine idol upgrades, the balance.cfg quality threshold
 * and the test console commands, all against a hosted game loop. Every test first calls
 * Host.Start(). It then builds the local player's gear with Give and Wear, spawns targets with
 * Enemy, and advances time with EngineLoop before reading stats, item quality or inventory counts.
 * The helpers all act on the shared static local player, so they only work after Host.Start() has
 * created it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HaldorExpansion.Features.Awakened;
using HaldorExpansion.Features.Berserker;
using HaldorExpansion.Features.Cestus;
using HaldorExpansion.Features.Upgrades;
using UnityEngine;
using Xunit;

namespace HaldorExpansion.Tests
{
    public class AwakenedTests
    {
        /// <summary>
        /// The first two are the Haldor and Adamantine idol prefabs. Native is the game's own idol,
        /// which the drop test expects the Haldor idol to be cloned from and to drop beside.
        /// </summary>
        private const string Idol = "valrator_he_idol", Adamantine = "valrator_he_adamantine_idol", Native = "Upgrader0Weapon";
        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Adds a stack of the prefab at the given quality to the local player's inventory and
        /// returns the new item, so callers can equip it or change it later.
        /// </summary>
        private static ItemDrop.ItemData Give(string prefab, int quality = 1, int stack = 1) => Me.GetInventory().AddItem(prefab, stack, quality, 0, 0L, "");

        /// <summary>
        /// The default quality of 10 equals the default "Quality threshold = 10" in balance.cfg, so
        /// a worn artifact is awakened unless a lower quality is passed.
        /// </summary>
        private static ItemDrop.ItemData Wear(string prefab, int quality = 10)
        {
            var item = Give(prefab, quality);
            Me.EquipItem(item);
            return item;
        }

        private static Character Enemy(float health)
        {
            var go = new GameObject("Greydwarf");
            go.AddComponent<ZNetView>();
            // Placed one unit along the z axis from the origin, where the tests expect a swing to
            // land.
            go.transform.position = new Vector3(0f, 0f, 1f);
            var enemy = go.AddComponent<Character>();
            enemy.m_faction = Character.Faction.ForestMonsters;
            enemy.m_health = health;
            // m_health sets the maximum and SetHealth the current value, so the target starts at
            // full health and damage can be measured as health lost.
            enemy.SetHealth(health);
            return enemy;
        }

        private static void Swing()
        {
            // Starts a primary attack (secondary is false) and fails the test if it could not
            // begin. The 1.1 seconds let the attack finish before the caller asserts.
            Assert.True(Me.StartAttack(null, false));
            EngineLoop.RunSeconds(1.1f);
        }

        private static string Console(string line)
        {
            // The buffer is cleared first so the returned text holds only the output of this one
            // command.
            global::Console.instance.m_chatBuffer.Clear();
            global::Console.instance.TryRunCommand(line);
            return string.Join("\n", global::Console.instance.m_chatBuffer);
        }

        /// <summary>Walks up to an upgrade station and opens the crafting panel.</summary>
        private static InventoryGui AtUpgrader()
        {
            // The upgrader flag is what lets the panel list idol upgrade rows. The refusal test
            // uses a station without it.
            var station = new GameObject("upgrader").AddComponent<CraftingStation>();
            station.m_upgrader = true;
            Me.SetCraftingStation(station);
            InventoryGui.instance.Show(null);
            return InventoryGui.instance;
        }

        /// <summary>
        /// Reads the file again on every access, so assertions see the current text on disk.
        /// </summary>
        private static string Balance => File.ReadAllText(Path.Combine(Host.ConfigFolder, "valrator-HaldorExpansion", "balance.cfg"));

        [Fact]
        public void Quality_threshold_is_read_from_balance_cfg_and_follows_its_edits()
        {
            Host.Start();
            string path = Path.Combine(Host.ConfigFolder, "valrator-HaldorExpansion", "balance.cfg");
            string text = File.ReadAllText(path);
            Assert.Contains("[Awakening / Пробуждение]", text);
            Assert.Contains("Quality threshold = 10", text);
            Wear("CapeWoundedBeast", quality: 5);
            EngineLoop.Frame();
            // At quality 5 the cloak is under the threshold of 10, so max health stays at the
            // plain 25.
            Assert.Equal(25f, Me.GetMaxHealth());

            File.WriteAllText(path, text.Replace("Quality threshold = 10", "Quality threshold = 5"));
            // Ten seconds in 0.1 s steps give the config reload time to run. After it, quality 5
            // meets the new threshold of 5 and the cloak's +30 lifts max health to 55.
            EngineLoop.RunSeconds(10f, 0.1f);

            Assert.Equal(5, AwakenedBalance.QualityThreshold);
            Assert.Equal(55f, Me.GetMaxHealth());
        }

        [Fact]
        public void Awakened_artifacts_give_their_stats_while_worn_or_held()
        {
            Host.Start();
            Me.GetSkills().CheatRaiseSkill("Unarmed", 85f);
            ItemDrop.ItemData cloak = Wear("CapeWoundedBeast");
            EngineLoop.Frame();
            // Unarmed starts at 85. The awakened cloak adds 30, and the sum of 115 is capped at
            // 100.
            Assert.Equal((55f, 100f), (Me.GetMaxHealth(), Me.GetSkillLevel(Skills.SkillType.Unarmed)));

            Wear("CrossbowSilentHunt");
            Assert.Equal((60f, 30f), (Me.GetSkillLevel(Skills.SkillType.Sneak), Me.GetSkillLevel(Skills.SkillType.Crossbows)));
            Me.UnequipItem(Me.GetCurrentWeapon());
            // Sneak drops to 0 once the crossbow is unequipped, so its bonus lasts only while the
            // weapon is held.
            Assert.Equal(0f, Me.GetSkillLevel(Skills.SkillType.Sneak));

            Wear("CapePeltOfHelheim");
            EngineLoop.Frame();
            // This cape goes into the same slot and replaces the Wounded Beast cloak, so max
            // health falls back to 25 while max stamina reads 155.
            Assert.Equal((25f, 155f), (Me.GetMaxHealth(), Me.GetMaxStamina()));
            Me.SetHealth(25f);
            Me.transform.position = new Vector3(0f, 12f, 0f);
            EngineLoop.Frame(0.05f);
            Me.transform.position = Vector3.zero;
            EngineLoop.Frame(0.05f);
            // Moving the player from 12 units high to the ground between two 0.05 s frames is
            // expected to cost exactly 10 health, leaving 15 of 25.
            Assert.Equal(15f, Me.GetHealth(), 3);

            Wear("CapeFracturedBreath");
            Assert.Equal(HitData.DamageModifier.SlightlyResistant, Me.GetDamageModifiers().m_slash);

            Wear("BrisingamenRing");
            Me.m_stamina = 0f;
            Me.UpdateStats(1f);
            Assert.Equal(6f * 1.4f, Me.GetStamina(), 3);
        }

        [Fact]
        public void Awakened_delayed_doom_chest_regenerates_while_in_debt_and_low()
        {
            Host.Start();
            Wear("ArmorDelayedDoomChest");
            var hit = new HitData();
            hit.m_damage.m_blunt = 1f;
            // The one-point blunt hit puts the player in debt before health is forced down to 5.
            Me.Damage(hit);
            Me.SetHealth(5f);

            Me.UpdateStats(1f);

            // One second of UpdateStats should restore 2% of the 25 max health: 5 + 0.5 = 5.5.
            Assert.Equal(5f + 25f * 0.02f, Me.GetHealth(), 3);
        }

        [Fact]
        public void Awakened_pit_king_shield_is_cut_back_when_the_chest_comes_off()
        {
            Host.Start();
            Wear("Bone_crushers", quality: 1);
            EngineLoop.Frame();
            ItemDrop.ItemData chest = Wear("ArmorPitKingChest");
            // Wearing the chest over the cestus should mark the cestus state as carrying the
            // awakened shield.
            Assert.True(CestusStateStore.TryGet(Me, out CestusStateStore.CestusState state));
            Assert.True(state.AwakenedShield);
            state.Shield = 40f;

            Me.UnequipItem(chest);

            // Removing the chest halves the stored shield from 40 to 20 and clears the awakened
            // flag.
            Assert.Equal((20f, false), (state.Shield, state.AwakenedShield));
        }

        [Fact]
        public void Awakened_melee_kills_and_hits_grant_debt_and_heal_through_the_direct_damage_route()
        {
            Host.Start();
            Wear(BerserkerIds.AxePrefab);
            double debt = BerserkerRuntime.Debt.Amount;
            Character victim = Enemy(50f);
            Swing();
            Assert.True(victim.IsDead());
            // Killing the 50-health target with the awakened axe adds the normal primary debt gain
            // plus a further 30.
            Assert.Equal(debt + BerserkerConfiguration.PrimaryDebtGainValue + 30f, BerserkerRuntime.Debt.Amount, 1);
            Object.Destroy(victim.gameObject);

            Wear("Bone_crushers");
            Character dummy = Enemy(10000f);
            Me.SetHealth(10f);
            Swing();
            float lost = 10000f - dummy.GetHealth();
            Assert.True(lost > 0f);
            // The quality-10 gauntlets heal 3% of the damage dealt, so the expected health is 10
            // plus 0.03 times whatever the dummy lost.
            Assert.Equal(10f + lost * 0.03f, Me.GetHealth(), 3);
            Object.Destroy(dummy.gameObject);

            Wear(BerserkerIds.HelmetPrefab);
            Wear(BerserkerIds.AxePrefab, quality: 1);
            // The quality-1 axe and the granted Wrath make the helmet's life steal apply at the
            // Wrath progress fraction for stage 5.
            BerserkerRuntime.GrantTestWrathV(Me);
            Enemy(50f);
            Me.SetHealth(5f);
            Swing();
            float stolen = 5f + 50f * BerserkerConfiguration.WrathProgressFraction(5) * BerserkerHelmetRuntime.MaxLifeStealFraction;
            // Health is first raised by the stolen life, then by 10% of the health still missing
            // after that.
            Assert.Equal(stolen + (Me.GetMaxHealth() - stolen) * 0.1f, Me.GetHealth(), 3);
        }

        [Fact]
        public void Tooltip_shows_the_hidden_or_awakened_text_before_the_lore()
        {
            Host.Start();
            string Tip(int quality) => Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(Give("CapeWoundedBeast", quality), quality, false, 0f));
            string lore = Localization.instance.Localize("$item_cape_woundedbeast_lore");

            string hidden = Tip(3), awakened = Tip(10);

            // Below the threshold (quality 3) the tooltip ends with the hidden potential line. At
            // quality 10 it ends with the awakened bonus. In both cases one blank line separates
            // that text from the lore.
            Assert.EndsWith("Hidden Potential: awakens at upgrade level 10.</color>\n\n" + lore, hidden);
            Assert.EndsWith("+30 Unarmed skill (capped at 100).\n\n" + lore, awakened);
        }

        [Fact]
        public void Haldor_idol_is_cloned_from_the_native_idol_and_drops_beside_it()
        {
            Host.Start();
            GameObject idol = ObjectDB.instance.GetItemPrefab(Idol);
            GameObject native = ObjectDB.instance.GetItemPrefab(Native);
            Assert.Equal(native.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType, idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType);
            var row = new DropTable.DropData { m_item = native, m_stackMin = 1, m_stackMax = 1, m_weight = 1f };

            var go = new GameObject("TreasureChest");
            // The object is inactive while the Container is added, so the drop row is in place
            // before the container starts up on activation.
            go.SetActive(false);
            var chest = go.AddComponent<Container>();
            chest.m_defaultItems.m_drops.Add(row);
            go.SetActive(true);
            ItemDrop.ItemData found = chest.GetInventory().GetAllItems().Single(i => i.m_dropPrefab == idol);
            // A chest rolling the native idol should also hold 1 to 3 Haldor idols.
            Assert.InRange(found.m_stack, 1, 3);

            var drops = new GameObject("Greydwarf").AddComponent<CharacterDrop>();
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = native });
            Assert.InRange(drops.GenerateDropList().Single(p => p.Key == idol).Value, 1, 3);

            go = new GameObject("SmallChest");
            go.SetActive(false);
            chest = go.AddComponent<Container>();
            // A 1x1 chest has room only for the native idol. The Haldor idol is left out of the
            // inventory and is expected to appear as a loose ItemDrop in the world instead.
            chest.m_width = chest.m_height = 1;
            chest.m_defaultItems.m_drops.Add(row);
            go.SetActive(true);
            Assert.DoesNotContain(chest.GetInventory().GetAllItems(), i => i.m_dropPrefab == idol);
            Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.m_itemData.m_dropPrefab == idol);
        }

        [Fact]
        public void An_artifact_is_upgraded_with_a_haldor_idol_at_an_upgrade_station()
        {
            Host.Start();
            // Sets the game's success text so the message can be matched: $1 becomes the item name
            // and $2 the new level.
            Localization.instance.AddWord("msg_upgrader_success", "$1 reached level $2");
            ItemDrop.ItemData cloak = Give("CapeWoundedBeast");
            Give(Idol);

            InventoryGui gui = AtUpgrader();
            int row = gui.m_availableRecipes.FindIndex(r => r.ItemData == cloak);
            Assert.True(row >= 0);
            gui.SetRecipe(row, false);
            gui.OnCraftPressed();

            Assert.Equal(2, cloak.m_quality);
            // The upgrade consumes the single idol and raises the cloak from quality 1 to 2.
            Assert.Equal(0, Me.GetInventory().CountItems("$item_valrator_he_idol"));
            Assert.Contains("Cloak of the Wounded Beast reached level 2", MessageHud.instance.Shown);
        }

        [Fact]
        public void Idol_upgrade_is_refused_away_from_an_upgrade_station()
        {
            Host.Start();
            ItemDrop.ItemData cloak = Give("CapeWoundedBeast");
            Give(Idol);
            Me.SetCraftingStation(new GameObject("forge").AddComponent<CraftingStation>());
            InventoryGui gui = InventoryGui.instance;
            // Sets the recipe and target directly and calls DoCrafting, bypassing the panel,
            // because a forge lists no upgrade rows.
            gui.m_craftRecipe = ObjectDB.instance.GetRecipe(cloak);
            gui.m_craftUpgradeItem = cloak;

            gui.DoCrafting(Me);

            // Both the quality and the idol count stay at 1, so nothing was upgraded or consumed.
            Assert.Equal((1, 1), (cloak.m_quality, Me.GetInventory().CountItems("$item_valrator_he_idol")));
        }

        [Fact]
        public void Adamantine_idol_upgrades_at_the_forge_of_possibilities_with_its_label_and_warning()
        {
            Host.Start();
            Assert.Contains("[Forge of Possibilities]", Balance);
            Assert.Contains("Adamantine Idol chest drop chance = 1", Balance);
            ItemDrop.ItemData cloak = Give("CapeWoundedBeast", quality: 3);
            Give(Adamantine);

            InventoryGui gui = AtUpgrader();
            // Adamantine rows are picked out by the recipe name ending in "_he_adamantine", since
            // the same cloak may also have a plain idol row.
            int row = gui.m_availableRecipes.FindIndex(r => r.ItemData == cloak && r.Recipe.name.EndsWith("_he_adamantine"));
            Assert.StartsWith("<color=#30D8E6>Adamantine</color>", gui.m_availableRecipes[row].InterfaceElement.transform.Find("name").GetComponent<TMPro.TMP_Text>().text);
            gui.SetRecipe(row, false);
            Assert.Equal("Adamantine upgrade: on failure the item loses one level", gui.m_itemCraftType.text);
            gui.OnCraftPressed();

            Assert.Equal(4, cloak.m_quality);
            Assert.Equal(0, Me.GetInventory().CountItems("$item_valrator_he_adamantine_idol"));
        }

        [Theory]
        [InlineData(3, 0.99f, false, 2)]
        [InlineData(1, 0.99f, false, 1)]
        [InlineData(3, 0f, true, 4)]
        public void Adamantine_roll_moves_quality_one_level_and_never_below_one(int quality, float roll, bool up, int expected)
        {
            Host.Start();
            // With an upgrade chance of 0.5, roll 0 succeeds and roll 0.99 fails in the cases
            // below.
            AdamantineIdolRegistration.ItemDrop.m_itemData.m_shared.m_upgradeChance = 0.5f;
            ItemDrop.ItemData cloak = Give("CapeWoundedBeast", quality);
            Give(Adamantine);
            InventoryGui gui = AtUpgrader();
            Recipe recipe = gui.m_availableRecipes.First(r => r.ItemData == cloak && r.Recipe.name.EndsWith("_he_adamantine")).Recipe;

            Assert.True(AdamantineRefinement.TryRefine(Me, recipe, cloak, roll, out bool success));

            // A failure moves quality 3 down to 2, but quality 1 stays at 1. A success moves
            // quality 3 up to 4.
            Assert.Equal((up, expected), (success, cloak.m_quality));
        }

        [Fact]
        public void Failed_adamantine_upgrade_names_the_item_in_the_games_failure_text()
        {
            Host.Start();
            Localization.instance.AddWord("msg_upgrader_failed", "$1 could not be upgraded");
            // A chance of 0 makes the craft fail, so the cloak drops from 3 to 2 and the game's
            // failure text names it.
            AdamantineIdolRegistration.ItemDrop.m_itemData.m_shared.m_upgradeChance = 0f;
            ItemDrop.ItemData cloak = Give("CapeWoundedBeast", quality: 3);
            Give(Adamantine);
            InventoryGui gui = AtUpgrader();
            gui.SetRecipe(gui.m_availableRecipes.FindIndex(r => r.ItemData == cloak && r.Recipe.name.EndsWith("_he_adamantine")), false);

            gui.OnCraftPressed();

            Assert.Equal(2, cloak.m_quality);
            Assert.Contains("Cloak of the Wounded Beast could not be upgraded", MessageHud.instance.Shown);
        }

        [Fact]
        public void Artifacts_added_or_loaded_get_quality_at_least_one_and_clamped_durability()
        {
            Host.Start();
            ItemDrop.ItemData template = ObjectDB.instance.GetItemPrefab("CapeWoundedBeast").GetComponent<ItemDrop>().m_itemData;
            ItemDrop.ItemData added = template.Clone();
            added.m_quality = 0;
            added.m_durability = 1e6f;
            Me.GetInventory().AddItem(added);

            var zdo = new ZDO();
            zdo.Set("quality", -2);
            zdo.Set("durability", -5f);
            ItemDrop.ItemData loaded = template.Clone();
            ItemDrop.LoadFromZDO(loaded, zdo);

            // The added copy's quality 0 becomes 1, and its durability of one million is cut to
            // the maximum for level 1.
            Assert.Equal((1, template.GetMaxDurability(1)), (added.m_quality, added.m_durability));
            // From the ZDO, a quality of -2 becomes 1 and a durability of -5 becomes 0.
            Assert.Equal((1, 0f), (loaded.m_quality, loaded.m_durability));
        }

        [Fact]
        public void A_loaded_players_saved_weapon_is_pointed_at_the_registered_item_once()
        {
            Host.Start();
            ItemDrop.ItemData registered = ObjectDB.instance.GetItemPrefab("BowHelOath").GetComponent<ItemDrop>().m_itemData;
            ItemDrop.ItemData Stale()
            {
                ItemDrop.ItemData copy = registered.Clone();
                // The copy gets its own SharedData with only the name, type and stack size, as an
                // item restored from a save would have.
                copy.m_shared = new ItemDrop.ItemData.SharedData { m_name = registered.m_shared.m_name, m_itemType = registered.m_shared.m_itemType, m_maxStackSize = 1 };
                return copy;
            }
            var loaded = new GameObject("Loaded").AddComponent<Player>();
            ItemDrop.ItemData saved = Stale(), later = Stale();
            loaded.GetInventory().AddItem(saved);

            EngineLoop.Frame();
            loaded.GetInventory().AddItem(later);
            EngineLoop.Frame();

            Assert.Same(registered.m_shared, saved.m_shared);
            // The item added before the first frame is re-pointed to the registered shared data.
            // The one added after that frame keeps its own, so the swap happens only once.
            Assert.NotSame(registered.m_shared, later.m_shared);
        }

        [Fact]
        public void Console_commands_set_quality_and_print_their_help_on_wrong_arguments()
        {
            Host.Start();
            ItemDrop.ItemData cloak = Give("CapeWoundedBeast");

            // The command reports the old and new quality, and the cloak in the inventory ends at
            // 10.
            Assert.Contains("quality 1 -> 10", Console("he_setquality 10 CapeWoundedBeast"));
            Assert.Equal(10, cloak.m_quality);
            // Invalid arguments print the command's usage line with the "[HE TEST]" prefix instead
            // of acting.
            Assert.StartsWith("[HE TEST] he_setquality <1..1000>", Console("he_setquality 0"));
            Assert.StartsWith("[HE TEST] he_idoltest", Console("he_idoltest 0"));
            Assert.StartsWith("[HE TEST] he_idolmobtest", Console("he_idolmobtest x"));
            Assert.StartsWith("[HE TEST] he_adamantinetest", Console("he_adamantinetest 0"));
        }
    }
}
