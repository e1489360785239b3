/*
 * Tests the Berserker's Ragnarok cast, its networked effects, the Reckoning hit, the wrath aura
 * and the debt-scaled meteor math. Most tests start a host, arm the local player with
 * Berserker(debt), press the Ragnarok key and run frames, gathering spawned meteors and effect
 * objects with Watch, Named and Meteors. OtherPlayer builds extra players whose network object is
 * owned by a given id, so tests can compare a locally owned player with one owned by 42. The math
 * theory calls BerserkerRagnarokMath directly without a host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HaldorExpansion.Features.Berserker;
using UnityEngine;
using Xunit;

namespace HaldorExpansion.Tests
{
    public class RagnarokTests
    {
        /// <summary>The local player with the Berserker axe and cloak, at Wrath V, owing the given Blood Debt.</summary>
        private static Player Berserker(double debt)
        {
            var player = Player.m_localPlayer;
            // Both items are equipped before Wrath V and the debt are granted, and one frame then
            // runs before the player is returned.
            foreach (var name in new[] { "valrator_he_berserker_axe", "valrator_he_berserker_cloak" })
                player.EquipItem(player.GetInventory().AddItem(name, 1, 1, 0, 0, ""));
            BerserkerRuntime.GrantTestWrathV(player);
            BerserkerRuntime.GrantTestDebt(player, debt);
            EngineLoop.Frame();
            return player;
        }

        private static void PressRagnarokKey()
        {
            // Holds E for a single frame and releases it without running another; the caller's
            // next frame sees the release.
            Input.Press(KeyCode.E);
            EngineLoop.Frame();
            Input.Release(KeyCode.E);
        }

        /// <summary>Runs frames for the given seconds and gathers every live object the probe yields (by reference: destroyed objects compare equal).</summary>
        private static HashSet<T> Watch<T>(float seconds, Func<IEnumerable<T>> probe) where T : class
        {
            var seen = new HashSet<T>(ReferenceEqualityComparer.Instance);
            // The window is in engine time, so each Frame call moves it forward; with positive
            // seconds the probe runs at least once.
            float end = Time.time + seconds;
            while (Time.time < end) { EngineLoop.Frame(); seen.UnionWith(probe()); }
            return seen;
        }

        private static IEnumerable<GameObject> Named(string name) =>
            UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == name).Select(t => t.gameObject);

        /// <summary>
        /// Selected by name prefix, so any object whose name starts with "projectile_meteor"
        /// counts.
        /// </summary>
        private static IEnumerable<Projectile> Meteors() =>
            UnityEngine.Object.FindObjectsOfType<Projectile>().Where(p => p.name.StartsWith("projectile_meteor"));

        private static Player OtherPlayer(long owner)
        {
            var go = new GameObject("Other");
            go.transform.position = new Vector3(20f, 0f, 5f);
            go.AddComponent<ZNetView>();
            var other = go.AddComponent<Player>();
            // Passing ZNet.LocalUid makes this client the owner; any other id, such as 42, makes
            // it foreign.
            other.m_nview.GetZDO().SetOwner(owner);
            return other;
        }

        [Fact]
        public void RagnarokKeyCastsThenSpendsTheDebtOnAMeteorRain()
        {
            Host.Start();
            var player = Berserker(1000);

            PressRagnarokKey();
            // The cast locks input and plays the cheer emote; at 1.4 seconds the debt is still
            // 1000, so nothing is spent during the wind-up.
            Assert.True(BerserkerRagnarokRuntime.IsInputLocked(player));
            Assert.Equal("cheer", player.m_emoteState);
            EngineLoop.RunSeconds(1.4f);
            Assert.Equal(1000d, BerserkerRuntime.Debt.Amount, 3);

            var meteors = Watch(0.2f, Meteors);
            // Within the next 0.2 seconds the debt falls to 0, Wrath resets to stage 0, exhaustion
            // is applied and the cast message is shown.
            Assert.Equal(0d, BerserkerRuntime.Debt.Amount);
            Assert.Equal(0, BerserkerRuntime.State.WrathStage);
            Assert.NotNull(player.GetSEMan().GetStatusEffect("valrator_he_berserker_ragnarok_exhaustion".GetStableHashCode()));
            Assert.Contains(Localization.instance.Localize("$msg_valrator_he_berserker_ragnarok_cast"), MessageHud.instance.Shown);
            meteors.UnionWith(Watch(14f, Meteors));
            // 21 meteors for a debt of 1000, matching MeteorCount(1000). Each carries 425.43 chop,
            // which is 8934.06 / 21, lightning of 191.44, which is 45% of the chop, and an area of
            // 6, matching MeteorExplosionRadius(1000).
            Assert.Equal(21, meteors.Count);
            Assert.All(meteors, m =>
            {
                Assert.Same(player, m.m_owner);
                Assert.Equal(425.43f, m.m_damage.m_chop, 2);
                Assert.Equal(191.44f, m.m_damage.m_lightning, 2);
                Assert.Equal(6f, m.m_aoe, 3);
            });
            Assert.False(BerserkerRagnarokRuntime.IsCasting);
        }

        [Theory]
        [InlineData("no key")]
        [InlineData("debt below the minimum")]
        [InlineData("Use over Haldor")]
        public void RagnarokDoesNotCast(string why)
        {
            Host.Start();
            // 599 is one below the 600 used in the math theory.
            var player = Berserker(why == "debt below the minimum" ? 599 : 1000);
            double debt = BerserkerRuntime.Debt.Amount;
            // With Haldor hovered, pressing the key must not start a cast.
            if (why == "Use over Haldor") player.m_hovering = StandInWorld.Haldor.gameObject;

            // In the no-key case only a frame runs; in each case, two seconds later the debt is
            // unchanged and no meteor exists.
            if (why == "no key") EngineLoop.Frame(); else PressRagnarokKey();
            EngineLoop.RunSeconds(2f);

            Assert.False(BerserkerRagnarokRuntime.IsCasting);
            Assert.Equal(debt, BerserkerRuntime.Debt.Amount, 3);
            Assert.Empty(Meteors());
        }

        [Fact]
        public void RagnarokEffectsPlayOnEveryClient()
        {
            Host.Start();
            var player = Berserker(1000);

            PressRagnarokKey();
            // The cast effect is a child of the player; its world-space ring lies 9 from a point
            // 0.08 above the feet, matching MeteorImpactRadius(1000).
            var cast = player.transform.Find("Berserker_RagnarokCast");
            Assert.NotNull(cast);
            EngineLoop.Frame();
            var ring = cast.GetComponentsInChildren<LineRenderer>().First(l => l.useWorldSpace);
            Assert.Equal(9f, Vector3.Distance(ring.GetPosition(0), player.transform.position + Vector3.up * 0.08f), 2);
            // One release effect within two seconds, then 21 impact effects over fifteen, one per
            // meteor, after which the cast effect is gone.
            var releases = Watch(2f, () => Named("Berserker_RagnarokRelease"));
            var impacts = Watch(15f, () => Named("Berserker_RagnarokMeteorImpact"));
            Assert.Single(releases);
            Assert.Equal(21, impacts.Count);
            Assert.Null(player.transform.Find("Berserker_RagnarokCast"));

            // A meteor whose network object is owned by 42 and carries the Berserker owner and
            // intensity keys must gain BerserkerMeteorVisual after one frame, though no local cast
            // spawned it.
            var remoteMeteor = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("projectile_meteor"), new Vector3(0f, 40f, 0f), Quaternion.identity);
            var zdo = remoteMeteor.GetComponent<ZNetView>().GetZDO();
            zdo.SetOwner(42L);
            zdo.Set(BerserkerIds.MeteorOwnerZdoKey, true);
            zdo.Set(BerserkerIds.MeteorIntensityZdoKey, 1.3f);
            EngineLoop.Frame();
            Assert.NotNull(remoteMeteor.GetComponent<BerserkerMeteorVisual>());
        }

        [Fact]
        public void EffectRpcsFromASenderThatDoesNotOwnTheCasterAreIgnored()
        {
            Host.Start();
            var owned = OtherPlayer(ZNet.LocalUid);
            var foreign = OtherPlayer(42L);
            EngineLoop.Frame();

            foreach (var caster in new[] { owned, foreign })
            {
                // Each caster gets a cast RPC and a Reckoning impact RPC; only the locally owned
                // one shows the cast effect, and exactly one impact appears.
                caster.m_nview.InvokeRPC(ZNetView.Everybody, BerserkerIds.RagnarokCastRpc, 1.5f, 9f, 0.5f);
                caster.m_nview.InvokeRPC(ZNetView.Everybody, BerserkerIds.ReckoningImpactRpc, caster.GetCenterPoint(), 300f);
            }

            Assert.NotNull(owned.transform.Find("Berserker_RagnarokCast"));
            Assert.Null(foreign.transform.Find("Berserker_RagnarokCast"));
            Assert.Single(Named("Berserker_ReckoningSingleTargetImpact"));
        }

        [Fact]
        public void RagnarokStormDarkensTheSkyNearTheCasterUntilTheLastImpact()
        {
            Host.Start();
            var player = Berserker(1000);
            var sun = EnvMan.instance.m_dirLight;
            // Red starts at 1 and falls to 0.55 within five seconds of the cast; it returns to 1
            // when the player is 80 away, dims again back at the origin, and is 1 again fifteen
            // seconds later.
            Assert.Equal(1f, sun.color.r, 3);

            PressRagnarokKey();
            EngineLoop.RunSeconds(5f);
            Assert.Equal(0.55f, sun.color.r, 2);

            player.transform.position = new Vector3(80f, 0f, 0f);
            EngineLoop.RunSeconds(1f);
            Assert.Equal(1f, sun.color.r, 3);
            player.transform.position = Vector3.zero;
            EngineLoop.RunSeconds(1f);
            Assert.Equal(0.55f, sun.color.r, 2);

            EngineLoop.RunSeconds(15f);
            Assert.Equal(1f, sun.color.r, 3);
        }

        [Fact]
        public void RagnarokLeavesTheCasterExhausted()
        {
            Host.Start();
            var player = Berserker(1000);
            PressRagnarokKey();
            EngineLoop.RunSeconds(1.6f);

            var exhaustion = (SE_Stats)player.GetSEMan().GetStatusEffect("valrator_he_berserker_ragnarok_exhaustion".GetStableHashCode());
            // Exhaustion lasts 7 seconds with a -0.4 speed modifier and cuts wrath attack speed to
            // 0.75; from zero, one second restores 3.6 stamina, written as 6 × 0.6.
            Assert.Equal(7f, exhaustion.m_ttl);
            Assert.Equal(-0.4f, exhaustion.m_speedModifier, 3);
            Assert.Equal(0.75f, BerserkerRuntime.WrathAttackSpeedMultiplier(player), 3);
            player.m_stamina = 0f;
            EngineLoop.RunSeconds(1f);
            Assert.Equal(6f * 0.6f, player.m_stamina, 1);

            // By then the status has ended and the attack speed multiplier is back to 1.
            EngineLoop.RunSeconds(6f);
            Assert.Null(player.GetSEMan().GetStatusEffect(exhaustion.NameHash()));
            Assert.Equal(1f, BerserkerRuntime.WrathAttackSpeedMultiplier(player), 3);
        }

        private static Character Enemy(Character.Faction faction = Character.Faction.ForestMonsters)
        {
            var go = new GameObject("Greyling");
            // Three units from the origin with 2000 health, so the test hits do not kill it.
            go.transform.position = new Vector3(0f, 0f, -3f);
            var enemy = go.AddComponent<Character>();
            enemy.m_faction = faction;
            enemy.SetMaxHealth(2000f);
            enemy.SetHealth(2000f);
            return enemy;
        }

        private static HitData Slash(Player player, Character target)
        {
            // A 100-slash hit from the player, aimed at the target's centre.
            var hit = new HitData { m_point = target.GetCenterPoint() };
            hit.m_damage.m_slash = 100f;
            hit.SetAttacker(player);
            return hit;
        }

        [Fact]
        public void ReckoningHitIsDealtByTheTargetsOwnerAndHealsTheAttacker()
        {
            Host.Start();
            var player = Berserker(1000);
            var enemy = Enemy();
            EngineLoop.Frame();
            player.SetHealth(5f);

            // The one true control flag must show the Reckoning weapon effect before any hit is
            // intercepted.
            player.SetControls(Vector3.zero, false, false, true, false, false, false, false, false, false, false, false);
            Assert.NotEmpty(Named("Berserker_ReckoningWeaponFx"));
            Assert.True(BerserkerReckoningNetwork.TryIntercept(player, enemy, Slash(player, enemy)));

            // The enemy loses the 100 slash plus 322.5 more, the debt drops from 1000 to 650 (350
            // spent), and the player heals from 5 to 25.
            Assert.Equal(2000f - 100f - 322.5f, enemy.GetHealth(), 2);
            Assert.Equal(650d, BerserkerRuntime.Debt.Amount, 3);
            Assert.Equal(25f, player.GetHealth(), 3);
            Assert.NotEmpty(Named("Berserker_ReckoningSingleTargetImpact"));
            Assert.NotEmpty(Named("Berserker_ReckoningLifeReturn"));
        }

        [Theory]
        [InlineData("sender does not own the attacker")]
        [InlineData("target dead")]
        [InlineData("target not an enemy")]
        public void ReckoningDamageRpcIsRefused(string why)
        {
            Host.Start();
            var player = Berserker(1000);
            var enemy = Enemy(why == "target not an enemy" ? Character.Faction.Dverger : Character.Faction.ForestMonsters);
            EngineLoop.Frame();
            player.SetHealth(5f);
            if (why == "target dead") enemy.SetHealth(0f);
            float before = enemy.GetHealth();
            var hit = Slash(player, enemy);
            // Giving the attacker's network object to owner 42 means this client no longer owns
            // the attacker.
            if (why == "sender does not own the attacker") player.m_nview.GetZDO().SetOwner(42L);

            // In every refused case neither health changes: the enemy keeps its starting health
            // and the player stays at 5.
            BerserkerReckoningNetwork.TryIntercept(player, enemy, hit);

            Assert.Equal(before, enemy.GetHealth());
            Assert.Equal(5f, player.GetHealth());
        }

        [Fact]
        public void WrathAuraFollowsEachPlayersWrathStage()
        {
            Host.Start();
            var player = Berserker(1000);
            var remote = OtherPlayer(42L);
            EngineLoop.Frame();

            var zdo = player.m_nview.GetZDO();
            // At Wrath V the local player's network object carries stage 5 and inferno level 4,
            // and aura 5 is attached.
            Assert.Equal(5, zdo.GetInt(BerserkerIds.WrathStageZdoKey));
            Assert.Equal(4, zdo.GetInt("valrator_he_berserker_inferno_level"));
            Assert.NotNull(player.transform.Find("Berserker_WrathAura_5"));

            // A remote player at stage 3 gets its aura plus exactly one pulse and one sound.
            remote.m_nview.GetZDO().Set(BerserkerIds.WrathStageZdoKey, 3);
            EngineLoop.Frame();
            Assert.NotNull(remote.transform.Find("Berserker_WrathAura_3"));
            Assert.Single(Named("Berserker_WrathStagePulse_3"));
            Assert.Single(Named("Berserker_WrathSound_3"));

            // Dropping to stage 1 adds aura 1 at once with no pulse; aura 3 is gone within two
            // seconds while aura 1 stays.
            remote.m_nview.GetZDO().Set(BerserkerIds.WrathStageZdoKey, 1);
            EngineLoop.Frame();
            Assert.NotNull(remote.transform.Find("Berserker_WrathAura_1"));
            Assert.Empty(Named("Berserker_WrathStagePulse_1"));
            EngineLoop.RunSeconds(2f);
            Assert.Null(remote.transform.Find("Berserker_WrathAura_3"));
            Assert.NotNull(remote.transform.Find("Berserker_WrathAura_1"));
        }

        /// <summary>
        /// 499 and NaN give 12 meteors, no damage and radii 7 and 5; higher debts raise everything,
        /// e.g. 1000 gives 21 meteors, 8934.06 total and radii 9 and 6, and 2000 gives 30,
        /// 45911.25, 11 and 7.
        /// </summary>
        [Theory]
        [InlineData(499d, 12, 0f, 7f, 5f)]
        [InlineData(600d, 14, 2795.375f, 7.4f, 5.2f)]
        [InlineData(1000d, 21, 8934.06f, 9f, 6f)]
        [InlineData(2000d, 30, 45911.25f, 11f, 7f)]
        [InlineData(double.NaN, 12, 0f, 7f, 5f)]
        public void RagnarokMathScalesWithTheDebt(double debt, int meteors, float total, float impactRadius, float explosionRadius)
        {
            Assert.Equal(meteors, BerserkerRagnarokMath.MeteorCount(debt));
            Assert.Equal(total, BerserkerRagnarokMath.TotalDamage(debt), 1);
            Assert.Equal(impactRadius, BerserkerRagnarokMath.MeteorImpactRadius(debt), 3);
            Assert.Equal(explosionRadius, BerserkerRagnarokMath.MeteorExplosionRadius(debt), 3);
        }
    }
}
