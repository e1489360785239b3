/*
 * Exercises the plug-in's items against a started host: every test but the texture one calls
 * Host.Start, which resets the engine loop and the catalog and loads the plug-in, then drives
 * frames through EngineLoop and checks the local player. The tests cover registration, Haldor's
 * prices, rebinding of saved capes, and each item's effect on health, stamina, carry weight or
 * status effects. Helpers add and equip items through the local player's inventory and deal blunt
 * hits from a fresh hostile character. The texture test builds its own cape and material and calls
 * the presentation code directly.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HaldorExpansion.Features.Berserker;
using HaldorExpansion.Features.Brisingamen;
using HaldorExpansion.Features.DelayedDoom;
using HaldorExpansion.Features.NornThread;
using HaldorExpansion.Features.PeltOfHelheim;
using HaldorExpansion.Features.PitKing;
using HaldorExpansion.Features.ShadowCrossbow;
using HaldorExpansion.Features.StaminaCape;
using HaldorExpansion.Features.WoundedBeast;
using HaldorExpansion.Integration;
using UnityEngine;
using Xunit;

namespace HaldorExpansion.Tests
{
    public class ItemTests
    {
        /// <summary>Each item and the vanilla prefab of its slot it is cloned from.</summary>
        private static readonly (string name, string source)[] Items =
        {
            ("ArmorDelayedDoomChest", "ArmorFlametalChest"), ("ArmorPitKingChest", "ArmorFenringChest"), ("BrisingamenRing", "BeltStrength"),
            ("NornThread", "LinenThread"), ("CrossbowSilentHunt", "CrossbowArbalest"), ("CapePeltOfHelheim", "CapeWolf"),
            ("CapeWoundedBeast", "CapeLox"), ("CapeFracturedBreath", "CapeAsh"), ("Bone_crushers", "FistFenrirClaw"), ("BowHelOath", "BowAshlandsStorm"),
        };

        /// <summary>
        /// Evaluated on each use, so it follows the player of the current host start rather than
        /// one kept from an earlier test.
        /// </summary>
        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Adds through the local inventory and returns the added item data, which callers equip or
        /// whose stack they check; quality and stack default to one.
        /// </summary>
        private static ItemDrop.ItemData Give(string prefab, int quality = 1, int stack = 1) => Me.GetInventory().AddItem(prefab, stack, quality, 0, 0L, "");

        /// <summary>
        /// Equips the same instance it added and returns it, so a test can later unequip exactly
        /// that item.
        /// </summary>
        private static ItemDrop.ItemData Wear(string prefab, int quality = 1)
        {
            var item = Give(prefab, quality);
            Me.EquipItem(item);
            return item;
        }

        /// <summary>
        /// Each call makes a new attacker in the ForestMonsters faction, and the hit carries blunt
        /// damage only, so the full amount is the one number the tests reason about.
        /// </summary>
        private static void HitMe(float damage)
        {
            var enemy = new GameObject("Greydwarf").AddComponent<Character>();
            enemy.m_faction = Character.Faction.ForestMonsters;
            var hit = new HitData();
            hit.m_damage.m_blunt = damage;
            hit.SetAttacker(enemy);
            Me.Damage(hit);
        }

        [Fact]
        public void Each_item_is_registered_once_from_its_source_with_drop_prefab_and_disabled_recipe()
        {
            Host.Start();
            StandInWorld.OpenHaldorStore();
            ObjectDB db = ObjectDB.instance;

            foreach (var (name, source) in Items)
            {
                GameObject prefab = db.GetItemPrefab(name);
                // Exactly one entry per name in both ObjectDB and ZNetScene, so registering an
                // item twice across the start fails here.
                Assert.Single(db.m_items, p => p.name == name);
                Assert.Single(ZNetScene.instance.m_prefabs, p => p.name == name);
                ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData;
                // The clone's drop prefab must be the registered prefab itself, not the vanilla
                // source it was copied from.
                Assert.Same(prefab, data.m_dropPrefab);
                Assert.Equal(db.GetItemPrefab(source).GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType, data.m_shared.m_itemType);
                // Guards that the vanilla source keeps its own name token; for example
                // ArmorFlametalChest must still read "$item_armorflametalchest".
                Assert.Equal("$item_" + source.ToLowerInvariant(), db.GetItemPrefab(source).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                Assert.DoesNotContain("[", Localization.instance.Localize(data.m_shared.m_name + data.m_shared.m_description));
                // The thread has a price but no recipe to check; every other item must have
                // exactly one recipe, and it must be disabled.
                if (name == "NornThread") continue;
                Recipe recipe = Assert.Single(db.m_recipes, r => r.m_item != null && r.m_item.name == name);
                Assert.False(recipe.m_enabled);
            }

            // After the reset every static reference to registered prefabs, drops and the pelt
            // status prototype must be null, so none keeps an object from this start.
            ItemCacheReset.ResetItemCaches();
            Assert.All(new object[]
            {
                BrisingamenItemRegistration.RingPrefab, BrisingamenItemRegistration.RingItemDrop, NornThreadItemRegistration.Prefab, NornThreadItemRegistration.NornThreadItemDrop,
                DelayedDoomItemRegistration.DelayedDoomChestPrefab, DelayedDoomItemRegistration.DelayedDoomChestItemDrop, PitKingItemRegistration.PitKingChestPrefab,
                PitKingItemRegistration.PitKingChestItemDrop, ShadowCrossbowItemRegistration.ShadowCrossbowPrefab, ShadowCrossbowItemRegistration.ShadowCrossbowItemDrop,
                WoundedBeastItemRegistration.Prefab, WoundedBeastItemRegistration.ItemDrop, PeltOfHelheimItemRegistration.Prefab, PeltOfHelheimItemRegistration.ItemDrop,
                PeltOfHelheimStatus.Prototype,
            }, Assert.Null);
        }

        [Fact]
        public void Haldor_sells_each_item_at_its_trading_yml_price()
        {
            Host.Start();
            // Exactly one trading.yml must exist anywhere under this run's fresh config folder;
            // Single throws otherwise.
            string yml = File.ReadAllText(Directory.GetFiles(Host.ConfigFolder, "trading.yml", SearchOption.AllDirectories).Single());

            StandInWorld.OpenHaldorStore();

            foreach (var (name, _) in Items)
            {
                // For text like "\n  NornThread:\n    group: x\n    price: 120\n" the pattern
                // matches the two-space key, lazily skips four-space lines and captures 120; a
                // two-space line ends the skip, so it never reads the next item's price. With no
                // match the capture is empty and int.Parse throws.
                int price = int.Parse(Regex.Match(yml, "\n  " + name + ":\n(?:    .*\n)*?    price: (\\d+)").Groups[1].Value);
                // Haldor must list the item exactly once, at that parsed price.
                Trader.TradeItem row = Assert.Single(StandInWorld.Haldor.m_items, i => i.m_prefab.name == name);
                Assert.Equal(price, row.m_price);
            }
        }

        [Fact]
        public void Saved_capes_and_pelt_are_rebound_to_the_registered_prefabs_once_per_player()
        {
            // The world is started separately so saved items can be put in the inventory before
            // the first frame runs.
            Host.Start(world: false);
            StandInWorld.Start();
            string[] rebound = { "CapeFracturedBreath", "CapeWoundedBeast", "CapePeltOfHelheim" };
            // Builds a shoulder item with the same name from a fresh prefab, clones its data and
            // appends it straight to the inventory list, without going through AddItem.
            ItemDrop.ItemData Saved(string name)
            {
                var item = StandInWorld.MakeItem(name, ItemDrop.ItemData.ItemType.Shoulder, 0, 1).GetComponent<ItemDrop>().m_itemData.Clone();
                Me.GetInventory().GetAllItems().Add(item);
                return item;
            }
            var saved = rebound.Select(Saved).ToList();

            // The first frame rebinds whatever is in the inventory then; the second batch is added
            // only after it.
            EngineLoop.Frame();
            var late = rebound.Select(Saved).ToList();
            EngineLoop.Frame();

            for (int i = 0; i < rebound.Length; i++)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(rebound[i]);
                // Early items now share the registered prefab and its shared data, while the late
                // batch keeps its own prefab, because rebinding runs once per player.
                Assert.Same(prefab, saved[i].m_dropPrefab);
                Assert.Same(prefab.GetComponent<ItemDrop>().m_itemData.m_shared, saved[i].m_shared);
                Assert.NotSame(prefab, late[i].m_dropPrefab);
            }
        }

        [Fact]
        public void Wearing_the_ring_adds_its_carry_status_by_quality()
        {
            Host.Start();
            // 300 before the ring; at quality 3 its carry status raises the limit to 480, that is
            // 180 more.
            Assert.Equal(300f, Me.GetMaxCarryWeight());

            Wear("BrisingamenRing", quality: 3);

            Assert.True(Me.GetSEMan().HaveStatusEffect(BrisingamenIds.CarryStatus));
            Assert.Equal(480f, Me.GetMaxCarryWeight());
        }

        [Fact]
        public void Forced_stamina_spend_gets_no_wrath_discount()
        {
            Host.Start();
            // Berserker axe plus Wrath V sets up the discount that the plain UseStamina call below
            // must show.
            Wear(BerserkerIds.AxePrefab);
            BerserkerRuntime.GrantTestWrathV(Me);
            float before = Me.GetStamina();

            Me.UseStamina(40f);
            float discounted = before - Me.GetStamina();
            // Stamina is put back so the forced spend starts from the same value; it must cost the
            // full 40 and leave the forced-spend flag cleared.
            Me.m_stamina = before;
            StaminaCapeRuntime.SpendPlayerStamina(Me, 40f);

            Assert.True(discounted < 40f);
            Assert.Equal(before - 40f, Me.GetStamina());
            Assert.False(StaminaCapeRuntime.IsForcedStaminaSpend);
        }

        [Fact]
        public void Delayed_doom_chest_defers_a_hit_into_debt_and_pays_it_as_internal_damage()
        {
            Host.Start();
            Wear("ArmorDelayedDoomChest");
            bool internalPayment = false;
            // ORs in the internal-damage flag at each damage event, so it records whether any
            // event during the test came from paying the debt.
            Me.m_onDamaged += (_, _) => internalPayment |= DelayedDoomRuntime.IsDelayedDoomInternalDamage(Me);
            float full = Me.GetHealth();

            HitMe(10f);

            // The 10-point hit leaves health untouched and becomes debt; after 5.5 seconds the
            // whole 10 is paid, checked to two decimals, and both the debt and the internal flag
            // are gone.
            Assert.Equal(full, Me.GetHealth());
            Assert.True(DelayedDoomRuntime.HasActiveDebt(Me));
            EngineLoop.RunSeconds(5.5f);
            Assert.Equal(full - 10f, Me.GetHealth(), 2);
            Assert.True(internalPayment);
            Assert.False(DelayedDoomRuntime.HasActiveDebt(Me));
            Assert.False(DelayedDoomRuntime.IsDelayedDoomInternalDamage(Me));
        }

        [Fact]
        public void Norn_thread_is_spent_on_a_lethal_hit_and_grants_grace()
        {
            Host.Start();
            // A stack of two lets the test see exactly one thread spent.
            ItemDrop.ItemData threads = Give("NornThread", stack: 2);
            float full = Me.GetHealth();

            // Five more than full health would kill without the thread.
            HitMe(full + 5f);

            Assert.False(Me.IsDead());
            Assert.Equal(1, threads.m_stack);
            Assert.True(NornThreadRuntime.IsGraceActive(Me));
            // During grace a further 5-point hit leaves health at full; grace ends within 3.1
            // seconds.
            HitMe(5f);
            Assert.Equal(full, Me.GetHealth());
            EngineLoop.RunSeconds(3.1f);
            Assert.False(NornThreadRuntime.IsGraceActive(Me));
        }

        [Fact]
        public void Wounded_beast_cloak_regenerates_only_below_half_health()
        {
            Host.Start();
            Wear("CapeWoundedBeast");
            float max = Me.GetMaxHealth();
            // At 60% of max health, above half, one second changes nothing to three decimals.
            Me.SetHealth(max * 0.6f);
            EngineLoop.RunSeconds(1f);
            Assert.Equal(max * 0.6f, Me.GetHealth(), 3);

            Me.SetHealth(max * 0.2f);
            EngineLoop.RunSeconds(1f);

            // From 20% to 21% of max in one second, a gain of one percent of max, checked to one
            // decimal.
            Assert.Equal(max * 0.21f, Me.GetHealth(), 1);
        }

        [Fact]
        public void Pelt_status_is_registered_once_and_follows_the_worn_pelt()
        {
            Host.Start();
            // ObjectDB must hold exactly one status with the pelt's id.
            Assert.Single(ObjectDB.instance.m_StatusEffects, s => s.name == PeltOfHelheimStatus.Id);
            ItemDrop.ItemData pelt = Wear("CapePeltOfHelheim");

            // The status appears one frame after equipping and is gone one frame after
            // unequipping, so it tracks the equip state.
            EngineLoop.Frame();
            Assert.True(Me.GetSEMan().HaveStatusEffect(PeltOfHelheimStatus.Id));
            Me.UnequipItem(pelt);
            EngineLoop.Frame();

            Assert.False(Me.GetSEMan().HaveStatusEffect(PeltOfHelheimStatus.Id));
        }

        [Fact]
        public void The_three_recoloured_apparel_items_get_their_own_armour_material()
        {
            Host.Start();
            foreach (var (name, source) in new[] { ("CapeWoundedBeast", "CapeLox"), ("CapeFracturedBreath", "CapeAsh"), ("ArmorPitKingChest", "ArmorFenringChest") })
            {
                Material vanilla = ObjectDB.instance.GetItemPrefab(source).GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial;
                Material own = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial;
                // The clone's material is new and named after its source with the
                // "_HE_CustomApparel_" marker; the vanilla material keeps its plain name and a
                // different colour.
                Assert.StartsWith(source + "_HE_CustomApparel_", own.name);
                Assert.Equal(source, vanilla.name);
                Assert.NotEqual(vanilla.color, own.color);
            }
        }

        [Fact]
        public void The_scorched_cloak_texture_keeps_dark_pixels_in_shadow_and_cracks_only_some_bright_ones()
        {
            // An 8×8 all-white texture with a single black pixel at index 0 gives both a dark case
            // and many bright ones.
            var texture = new Texture2D(8, 8);
            var pixels = Enumerable.Repeat(Color.white, 64).ToArray();
            pixels[0] = Color.black;
            texture.SetPixels(pixels);
            var cape = new GameObject(StaminaCapeItemRegistration.Name);
            var shared = cape.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_armorMaterial = new Material(Shader.Find("Custom/Player")) { mainTexture = texture };

            Presentation.CustomApparelAppearance.Apply(cape, Presentation.CustomApparelAppearance.Style.ScorchedEndurance);

            Color[] painted = ((Texture2D)cape.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial.mainTexture).GetPixels();
            // plain lies 18% of the way from the base colour to shadow, about (0.197, 0.191,
            // 0.213). The black pixel must become exactly shadow, some white pixels exactly plain,
            // and some redder than plain by over 0.05; colours are compared as strings.
            Color shadow = new Color(0.059f, 0.059f, 0.075f), plain = Color.Lerp(new Color(0.227f, 0.220f, 0.243f), shadow, 0.18f);
            Assert.Equal(shadow.ToString(), painted[0].ToString());
            Assert.Contains(painted.Skip(1), c => c.ToString() == plain.ToString());
            Assert.Contains(painted.Skip(1), c => c.r > plain.r + 0.05f);
        }
    }
}
