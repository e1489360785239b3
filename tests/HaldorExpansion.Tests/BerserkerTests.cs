/*
 * Tests the berserker axe, helmet and cloak sold by Haldor: config binding, cloning from source
 * items, Wrath stages, Blood Debt, Reckoning and attack speed. Every test calls Host.Start()
 * first, then drives the local player. Feast raises max health to 320 so debt numbers stay simple,
 * Greyling provides a 10000-health target one unit ahead, and Swing and StruckBy run attacks in
 * each direction. Debt and Wrath are read from BerserkerRuntime's static state instead of from the
 * player object.
 */
using System.IO;
using System.Linq;
using HaldorExpansion.Features.Berserker;
using HaldorExpansion.Features.StaminaCape;
using Jotunn.Configs;
using UnityEngine;
using Xunit;

namespace HaldorExpansion.Tests
{
    public class BerserkerTests
    {
        private const string Axe = "valrator_he_berserker_axe", Helmet = "valrator_he_berserker_helmet", Cloak = "valrator_he_berserker_cloak";
        private static Player Local => Player.m_localPlayer;
        private static double Debt => BerserkerRuntime.Debt.Amount;

        /// <summary>Eats a meal that lifts the maximum health to 320, so the Debt gained is the HP lost (cloak aside), and heals up.</summary>
        private static void Feast() { Local.GetFoods().Add(new Player.Food { m_name = "Feast", m_health = 295f }); EngineLoop.Frame(); Local.Heal(320f); }
        /// <summary>
        /// Always equips at quality 1.
        /// </summary>
        private static ItemDrop.ItemData Equip(string name) { var item = Local.GetInventory().AddItem(name, 1, 1, 0, 0, ""); Local.EquipItem(item); return item; }
        private static ItemDrop.ItemData.SharedData Shared(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;
        /// <summary>
        /// The target's 10000 health means no swing here kills it, so damage can be measured as
        /// health lost.
        /// </summary>
        private static Character Greyling()
        {
            var go = new GameObject("Greyling");
            go.AddComponent<ZNetView>();
            go.transform.position = new Vector3(0f, 0f, 1f);
            var greyling = go.AddComponent<Character>();
            greyling.m_faction = Character.Faction.ForestMonsters;
            greyling.m_health = 10000f;
            greyling.SetHealth(10000f);
            return greyling;
        }
        /// <summary>Swings the equipped weapon and waits out the attack.</summary>
        private static void Swing(bool secondary = false, int times = 1)
        {
            for (int i = 0; i < times; i++) { Assert.True(Local.StartAttack(null, secondary)); EngineLoop.RunSeconds(1.1f); }
        }
        /// <summary>
        /// The attacker is set on the hit, so debt gain can tell a monster's blow from another
        /// player's.
        /// </summary>
        private static void StruckBy(Character attacker, float blunt) { var hit = new HitData(); hit.m_damage.m_blunt = blunt; hit.SetAttacker(attacker); Local.Damage(hit); }
        /// <summary>
        /// Returns the Wrath effect's display name, or null when the player has none.
        /// </summary>
        private static string Wrath() => Local.GetSEMan().GetStatusEffects().SingleOrDefault(s => s.name == "valrator_he_berserker_wrath")?.m_name;

        [Fact]
        public void SettingsAreBoundIntoBalanceAndGeneralWithTheRagnarokKey()
        {
            Host.Start();

            string folder = Path.Combine(Host.ConfigFolder, "valrator-HaldorExpansion");
            string balance = File.ReadAllText(Path.Combine(folder, "balance.cfg")), general = File.ReadAllText(Path.Combine(folder, "general.cfg"));
            Assert.Contains("Hits per Wrath stage = 2", balance);
            Assert.Contains("Blood Debt generation bonus percent = 50", balance);
            // The Reckoning spend setting is tagged admin-only for the configuration manager.
            Assert.True(((ConfigurationManagerAttributes)BerserkerConfiguration.ReckoningSpendPercent.Description.Tags[0]).IsAdminOnly);
            Assert.Contains("Enable HUD = true", general);
            Assert.Contains("Ragnarok Ability Key = E", general);
            Assert.DoesNotContain("Ragnarok Ability Key", balance);
            Input.Press(KeyCode.E);
            // Pressing E must register as the Ragnarok button, which is bound from general.cfg and
            // not from balance.cfg.
            Assert.True(ZInput.GetButtonDown("valrator_he_berserker_ragnarok"));
            Input.Release(KeyCode.E);
        }

        [Fact]
        public void HaldorSellsTheAxeHelmetAndCloakClonedFromTheirSources()
        {
            Host.Start();
            StandInWorld.OpenHaldorStore();

            Assert.Subset(StandInWorld.Haldor.m_items.Select(i => i.m_prefab.name).ToHashSet(), new[] { Axe, Helmet, Cloak }.ToHashSet());
            var axe = Shared(Axe);
            var source = Shared("BattleaxeGold_BloodLightning");
            // The axe hits for 95 slash, plus 10 per level, up to max quality 2. Its secondary
            // multiplier of 130/95 makes the secondary hit deal 130 slash at quality 1.
            Assert.Equal((95f, 10f, 2, 130f / 95f), (axe.m_damages.m_slash, axe.m_damagesPerLevel.m_slash, axe.m_maxQuality, axe.m_secondaryAttack.m_damageMultiplier));
            // The source battleaxe keeps its own values, so building the axe did not alter it.
            Assert.Equal((0f, 1f, "$item_battleaxegold_bloodlightning"), (source.m_damages.m_slash, source.m_secondaryAttack.m_damageMultiplier, source.m_name));
            Assert.NotSame(source.m_icons[0], axe.m_icons[0]);
            Assert.Equal((14f, 6f), (Shared(Helmet).m_armor, Shared(Cloak).m_armor));
            Assert.NotEqual(Shared("HelmetFlametal").m_name, Shared(Helmet).m_name);
            var recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "recipe_valrator_he_berserker_axe");
            // The axe recipe exists but is disabled, so the axe cannot be crafted.
            Assert.False(recipe.m_enabled);
        }

        [Fact]
        public void SavedHelmetAndCloakArePointedAtTheRegisteredItemsOnTheFirstUpdate()
        {
            Host.Start();
            var player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = player;
            ItemDrop.ItemData Saved(string name)
            {
                var item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name, m_itemType = item.m_shared.m_itemType, m_maxDurability = 9999f };
                item.m_durability = 5000f;
                player.GetInventory().AddItem(item);
                player.EquipItem(item);
                return item;
            }
            var helmet = Saved(Helmet);
            var cloak = Saved(Cloak);

            EngineLoop.Frame();

            Assert.Same(Shared(Helmet), helmet.m_shared);
            Assert.Same(Shared(Cloak), cloak.m_shared);
            // After the first update, durability matches the registered maximum, not the saved
            // 5000.
            Assert.Equal(Shared(Helmet).m_maxDurability, helmet.m_durability);
            Assert.True(helmet.m_equipped && cloak.m_equipped);
        }

        [Fact]
        public void AxeHitsRaiseWrathWhichCutsStaminaDecaysAndEndsAtDeath()
        {
            Host.Start();
            Equip(Axe);
            var greyling = Greyling();

            Swing(times: 4);
            // "Hits per Wrath stage = 2" turns four hits into stage 2.
            Assert.Equal(2, BerserkerRuntime.State.WrathStage);
            Assert.Equal("$se_valrator_he_berserker_wrath_2", Wrath());
            float stamina = Local.GetStamina();
            Assert.True(Local.StartAttack(null, false));
            // At stage 2 the 14-stamina attack costs 21% less: 14 × 0.79 = 11.06.
            Assert.Equal(14f * (1f - 0.21f), stamina - Local.GetStamina(), 3);
            stamina = Local.GetStamina();
            StaminaCapeRuntime.SpendPlayerStamina(Local, 10f);
            // Stamina spent through the cape's route is not reduced by Wrath.
            Assert.Equal(10f, stamina - Local.GetStamina(), 3);
            EngineLoop.RunSeconds(11f);
            // After 11 idle seconds Wrath has decayed one stage.
            Assert.Equal("$se_valrator_he_berserker_wrath_1", Wrath());

            StruckBy(greyling, 1000f);
            EngineLoop.Frame();
            Assert.Equal(0, BerserkerRuntime.State.WrathStage);
            // The 1000-damage blow kills the player, which resets Wrath and removes its effect.
            Assert.Null(Wrath());
        }

        [Fact]
        public void BloodDebtGrowsFromWoundsAndAxeHitsDecaysAndShowsBesideTheHealthBar()
        {
            Host.Start();
            Feast();
            Equip(Axe);
            var greyling = Greyling();

            StruckBy(greyling, 64f);
            // With Feast's 320 max health, the 64 HP wound adds exactly 64 debt.
            Assert.Equal(64d, Debt, 3);
            Swing();
            Swing(secondary: true);
            // Each primary axe hit adds 6 debt and the secondary adds 15, giving 85.
            Assert.Equal(64d + 6d + 15d, Debt, 3);
            StruckBy(greyling, 100f);
            EngineLoop.Frame();
            var bar = Hud.instance.transform.Find("hudroot/HealthBar/HaldorExpansion_BloodDebtBar");
            Assert.True(bar.gameObject.activeSelf);
            Assert.Equal(0.85f, bar.Find("BloodDebt_Fill").GetComponent<UnityEngine.UI.Image>().fillAmount, 3);
            // Total debt is 185. The bar shows one full hundred as "x1" and fills to the remaining
            // 85, which is 0.85.
            Assert.Equal("x1", bar.Find("BloodDebt_Number").GetComponent<UnityEngine.UI.Text>().text);
            EngineLoop.RunSeconds(20f);
            // The expected decay covers 10 of the 20 seconds at rate 0.016: 185 × e^-0.16 ≈ 157.6.
            Assert.Equal(185d * System.Math.Exp(-0.016 * 10), Debt, 0);

            string general = Path.Combine(Host.ConfigFolder, "valrator-HaldorExpansion", "general.cfg");
            // Turning the HUD off in general.cfg hides the bar once the reload has had 5 seconds
            // to run.
            File.WriteAllText(general, File.ReadAllText(general).Replace("Enable HUD = true", "Enable HUD = false"));
            EngineLoop.RunSeconds(5f);
            Assert.False(bar.gameObject.activeSelf);
        }

        [Fact]
        public void OnlyAMonsterWoundingTheAxeBearerAddsDebt()
        {
            Host.Start();
            var greyling = Greyling();
            var go = new GameObject("Rival");
            go.AddComponent<ZNetView>();
            var rival = go.AddComponent<Player>();

            StruckBy(greyling, 1f);
            Equip(Axe);
            StruckBy(rival, 1f);
            // No debt is added while the axe is not held, or when the attacker is a player.
            Assert.Equal(0d, Debt);
            StruckBy(greyling, 1f);
            // Without Feast, max health is 25, so the 1 HP wound is scaled to 320: 1 / 25 × 320 =
            // 12.8.
            Assert.Equal(1f / 25f * 320f, Debt, 3);
        }

        [Fact]
        public void ReckoningSpendsDebtOnABonusSlashAndHealsTheAttacker()
        {
            Host.Start();
            Feast();
            Equip(Axe);
            var greyling = Greyling();
            Swing(times: 4);
            StruckBy(greyling, 100f);
            // Four primary hits add 24 debt and the 100 HP wound adds 100, giving 124.
            Assert.Equal(124d, Debt, 3);
            float enemy = greyling.GetHealth();

            Swing(secondary: true);

            float bonus = 124f * 0.35f;
            // Reckoning adds 35% of the debt to the 130 slash: 130 + 43.4 = 173.4.
            Assert.Equal(130f + bonus, enemy - greyling.GetHealth(), 2);
            Assert.Equal(124d * 0.65d, Debt, 3);
            // The secondary leaves 65% of the debt (80.6). Health goes from 220 up by 40% of
            // 173.4, to about 289.4.
            Assert.Equal(220f + 0.4f * (130f + bonus), Local.GetHealth(), 2);
        }

        [Fact]
        public void HelmetAndCloakFollowWrath()
        {
            Host.Start();
            Feast();
            Equip(Axe);
            Equip(Helmet);
            Equip(Cloak);
            var greyling = Greyling();
            Swing(times: 4);

            // Body armor is helmet 14, plus cloak 6, plus 15 added at this Wrath stage.
            Assert.Equal(14f + 6f + 15f, Local.GetBodyArmor());
            Assert.Equal(1f + 0.6f * 0.15f, Local.GetRunSpeedFactor(), 4);
            StruckBy(greyling, 100f);
            // The expected loss is (100 − 35) × 1.3 × 0.97 ≈ 81.97.
            float lost = (100f - 35f) * 1.3f * (1f - 0.6f * 0.05f);
            Assert.Equal(320f - lost, Local.GetHealth(), 3);
            // The cloak's 50% generation bonus scales the 24 hit debt plus the wound: (24 + 81.97)
            // × 1.5 ≈ 158.96.
            Assert.Equal((4 * 6f + lost) * 1.5f, Debt, 2);
            Swing();
            // A 95-damage swing heals 95 × 0.6 × 0.05 = 2.85.
            Assert.Equal(320f - lost + 95f * 0.6f * 0.05f, Local.GetHealth(), 3);
        }

        [Fact]
        public void WrathQuickensTheAxeAttackAndExhaustionSlowsIt()
        {
            Host.Start();
            Feast();
            Equip(Axe);
            Equip(Cloak);
            var greyling = Greyling();
            var animator = Local.GetComponent<Animator>();
            Swing(times: 10);

            Local.StartAttack(null, false);
            EngineLoop.Frame();
            // After ten hits, the next attack plays at 1.5 speed, and the speed returns to 1 once
            // the attack is over.
            Assert.Equal(1.5f, animator.speed, 4);
            EngineLoop.RunSeconds(1f);
            Assert.Equal(1f, animator.speed);

            for (int i = 0; i < 2; i++) { StruckBy(greyling, 200f); Local.Heal(320f); }
            Input.Press(KeyCode.E);
            // Holding the Ragnarok key for two seconds after the heavy wounds leaves Wrath at 0.
            // The next attack then plays slowed, at 0.75.
            EngineLoop.RunSeconds(2f);
            Input.Release(KeyCode.E);
            Assert.Equal(0, BerserkerRuntime.State.WrathStage);
            Local.StartAttack(null, false);
            EngineLoop.Frame();
            Assert.Equal(0.75f, animator.speed, 4);
        }
    }
}
