/*
 * Covers the Hel's Oath bow and its ghost companions. It tests how confirmed hits add ghosts to
 * the owner's ZDO, when ghosts are lost, how other clients show them, their echo shots, the
 * special volley and the soul swap. It also covers how bow damage is routed through the target's
 * owner, the Hel's Touch status effect, and the damage needed per soul. The player's ZDO carries
 * the ghost count, a visibility flag and one body ID per ghost slot, and Other builds remote
 * players from those values. Archer arms the local player, Shoot holds a shot for a span of time,
 * and Sent pulls an RPC's parameters so ReceiveFrom can replay them on another peer.
 */
using System;
using System.Linq;
using HaldorExpansion.Features.HelOath;
using UnityEngine;
using Xunit;

namespace HaldorExpansion.Tests
{
    public class HelOathTests
    {
        /// <summary>
        /// ZDO keys for the ghost count and the visibility flag; per-slot body IDs use
        /// he_hel_body_&lt;slot&gt;_v1.
        /// </summary>
        private const string Count = "he_hel_ghost_count_v2", Visible = "he_hel_ghost_visible_v3";
        private const float Arrow = 94f; // Hel's Oath at quality 10 (72) and a wood arrow (22)

        /// <summary>A player as the game spawns one, with a visual body (mesh and animator) the ghosts copy.</summary>
        private static Player Spawn(bool local)
        {
            var go = new GameObject(local ? "Player" : "OtherPlayer");
            go.AddComponent<ZNetView>(); go.AddComponent<VisEquipment>();
            var visual = new GameObject("Visual"); visual.transform.SetParent(go.transform, false);
            visual.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController();
            var body = new GameObject("Body"); body.transform.SetParent(visual.transform, false);
            body.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh();
            var player = go.AddComponent<Player>();
            // Only the local player becomes Player.m_localPlayer; the other kind is left for Other
            // to treat as a remote player.
            if (local) Player.m_localPlayer = player;
            return player;
        }

        /// <summary>The local player holding an awakened Hel's Oath, with arrows.</summary>
        private static Player Archer()
        {
            var player = Spawn(true);
            // Quality 10 is the level whose damage the Arrow constant assumes.
            player.EquipItem(player.GetInventory().AddItem("BowHelOath", 1, 10, 0, 0, ""));
            player.GetInventory().AddItem("ArrowWood", 50, 1, 0, 0, "");
            return player;
        }

        private static Character Enemy(float z, float x = 0f)
        {
            // The character layer and a collider raised 1 m let shots hit the enemy, and 5000
            // health keeps it alive through every test.
            var go = new GameObject("Greyling") { layer = LayerMask.NameToLayer("character") };
            go.transform.position = new Vector3(x, 0f, z);
            go.AddComponent<CapsuleCollider>().center = Vector3.up;
            var enemy = go.AddComponent<Character>();
            enemy.m_faction = Character.Faction.ForestMonsters;
            enemy.SetMaxHealth(5000f); enemy.SetHealth(5000f);
            return enemy;
        }

        private static void Shoot(Player player, float seconds = 1.5f)
        {
            // Sets the controls for a shot once, then runs time for the given span, 1.5 s by
            // default.
            player.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false, false);
            EngineLoop.RunSeconds(seconds);
        }

        /// <summary>
        /// One frame with the key down, then the key is released.
        /// </summary>
        private static void Press(KeyCode key) { Input.Press(key); EngineLoop.Frame(); Input.Release(key); }

        private static ZDO Zdo(Player player) => player.m_nview.GetZDO();

        /// <summary>Another peer's player with the ghost state its owner wrote into the ZDO.</summary>
        private static Player Other(int count, params string[] bodies)
        {
            var other = Spawn(false);
            var zdo = Zdo(other);
            // Owner 2 makes this a player owned by another peer, and the count and visible flag
            // are set as that owner would write them.
            zdo.SetOwner(2);
            zdo.Set(Count, count); zdo.Set(Visible, true);
            for (int i = 0; i < bodies.Length; i++) zdo.Set("he_hel_body_" + i + "_v1", bodies[i]);
            return other;
        }

        /// <summary>
        /// Parameters of the most recent RPC with this method, for replaying on another peer.
        /// </summary>
        private static object[] Sent(Player player, string method) => player.m_nview.Sent.Last(s => s.method == method).parameters;

        [Fact]
        public void ConfirmedHitsChargeGhostsOfTheCurrentSoulEpochOnly()
        {
            Host.Start();
            var player = Archer();
            var enemy = Enemy(30f);

            // The first hit adds one visible ghost: body slot 0 holds a 32-digit GUID string,
            // while slot 1 stays empty.
            Shoot(player);
            Assert.Equal(1, Zdo(player).GetInt(Count));
            Assert.True(Zdo(player).GetBool(Visible));
            Assert.True(Guid.TryParseExact(Zdo(player).GetString("he_hel_body_0_v1"), "N", out _));
            Assert.Equal("", Zdo(player).GetString("he_hel_body_1_v1"));

            var bow = player.GetCurrentWeapon();
            // The bow is unequipped and re-equipped while this arrow flies, which starts a new
            // soul epoch: the arrow still deals damage but adds no ghost, so the count stays 1.
            Shoot(player, 0.7f);
            player.UnequipItem(bow); EngineLoop.Frame(); player.EquipItem(bow);
            EngineLoop.RunSeconds(1f);
            Assert.Equal(5000f - 2 * Arrow, enemy.GetHealth(), 2);
            Assert.Equal(1, Zdo(player).GetInt(Count));

            // The next shot, with the bow kept equipped, charges again and brings the count to 3.
            Shoot(player);
            Assert.Equal(3, Zdo(player).GetInt(Count));
        }

        [Theory]
        [InlineData(false, 30f)]
        [InlineData(true, 10f)]
        public void AGhostIsLostThirtySecondsAfterTheLastHitOrTenWithTheBowPutAway(bool putAway, float lostAfter)
        {
            Host.Start();
            var player = Archer();
            Enemy(30f);
            Shoot(player, 1.2f);
            if (putAway) player.UnequipItem(player.GetCurrentWeapon());
            // Stepping 0.1 s, the ghost is still there 1 s before lostAfter and gone 0.5 s after
            // it; visibility is off while the bow is put away.
            EngineLoop.RunSeconds(lostAfter - 1f, 0.1f);
            Assert.Equal(1, Zdo(player).GetInt(Count));
            Assert.Equal(!putAway, Zdo(player).GetBool(Visible));
            EngineLoop.RunSeconds(1.5f, 0.1f);
            Assert.Equal(0, Zdo(player).GetInt(Count));
        }

        [Fact]
        public void EveryClientShowsTheGhostsAPlayersZdoHolds()
        {
            Host.Start();
            // A remote player whose ZDO holds three ghosts with fresh body IDs.
            var other = Other(3, Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
            // Six seconds in 0.05 s steps let this client attach the companions and place the
            // ghosts.
            EngineLoop.RunSeconds(6f, 0.05f);

            Assert.NotNull(other.GetComponent<HelOathGhostCompanions>());
            var ghosts = Enumerable.Range(1, 3).Select(i => GameObject.Find("HE_HelGhost_" + i)).ToArray();
            Assert.All(ghosts, g => Assert.NotNull(g.GetComponentInChildren<SkinnedMeshRenderer>()));
            Assert.All(ghosts, g => Assert.NotNull(g.GetComponentInChildren<ParticleSystem>()));
            float Distance(GameObject g) => Vector3.Distance(g.transform.position, other.transform.position);
            // Ghost 1 is expected 12 to 16 m from the player, and ghosts 2 and 3 within 8 m.
            Assert.InRange(Distance(ghosts[0]), 12f, 16f);
            Assert.InRange(Distance(ghosts[1]), 0f, 8f);
            Assert.InRange(Distance(ghosts[2]), 0f, 8f);

            // Lowering the count to 2 on the ZDO triggers a soul-release effect.
            Zdo(other).Set(Count, 2);
            EngineLoop.RunSeconds(2f, 0.05f);
            Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<HelOathGhostSoulRelease>());
        }

        [Fact]
        public void GhostsEchoEachShotAtAThirdOfItsDamageAndNeverCharge()
        {
            Host.Start();
            HelOathConfiguration.SoulChargeDamage.Value = 840f; // 70 damage a ghost in a fresh world
            var player = Archer();
            var enemy = Enemy(10f);
            Shoot(player);
            Assert.Equal(1, Zdo(player).GetInt(Count));

            Shoot(player, 8f);
            // Two player arrows at 94 and one ghost echo at a third: 5000 - 188 - 31.02 = 4780.98.
            // The count grows from 1 to 2 through the player's own hits, not through the echo.
            Assert.Equal(5000f - 2 * Arrow - Arrow * 0.33f, enemy.GetHealth(), 2);
            Assert.Equal(2, Zdo(player).GetInt(Count));

            // Replaying the echo RPC on another peer's player with a matching body ID spawns one
            // ghost bolt there.
            var echo = Sent(player, "HE_HelGhostArrowFx_v4");
            var other = Other(1, Zdo(player).GetString("he_hel_body_0_v1"));
            other.m_nview.ReceiveFrom(2, "HE_HelGhostArrowFx_v4", echo);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<HelOathGhostBolt>());
        }

        [Fact]
        public void HelsEmbraceSpendsEveryGhostOnAHalfDamageVolleyWithSplash()
        {
            Host.Start();
            var player = Archer();
            var target = Enemy(30f);
            var beside = Enemy(30f, 1.5f);
            Shoot(player); Shoot(player);
            // Two shots give three ghosts to spend.
            Assert.Equal(3, Zdo(player).GetInt(Count));
            float before = target.GetHealth(), besideBefore = beside.GetHealth();

            // Nothing in the code marks a bow shot special yet, so the special shot goes to the ghosts' entry point directly.
            var arrow = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("bow_projectile"), player.transform.position + Vector3.up * 1.5f, Quaternion.identity).GetComponent<Projectile>();
            var hit = new HitData(); hit.m_damage.m_pierce = Arrow;
            arrow.Setup(player, player.GetLookDir() * 60f, 0f, hit, null, null);
            // The shot carries the current soul epoch, a 40-point splash and a 4 m radius.
            HelOathGhostPreview.OnShot(arrow, new HelOathShot { Owner = player, SoulEpoch = HelOathGhostPreview.SoulEpoch(player), Special = true, Splash = 40f, Radius = 4f });
            UnityEngine.Object.Destroy(arrow.gameObject);
            // The volley spends every ghost at once.
            Assert.Equal(0, Zdo(player).GetInt(Count));

            EngineLoop.RunSeconds(4f);
            // Each of the three ghosts hits for half the arrow plus 20: 3 × (47 + 20) = 201 off
            // the target. The neighbour 1.5 m away, inside the 4 m radius, takes 3 × 20 = 60.
            Assert.Equal(before - 3 * (Arrow * 0.5f + 20f), target.GetHealth(), 2);
            Assert.Equal(besideBefore - 3 * 20f, beside.GetHealth(), 2);
            Assert.Equal(0, Zdo(player).GetInt(Count));
        }

        [Fact]
        public void SoulSwapTeleportsOntoAGhostForASoulAndTwoFifthsOfStamina()
        {
            Host.Start();
            var player = Archer();
            Enemy(30f);
            // Without ghosts, the swap key only shows a message.
            Press(KeyCode.E);
            Assert.Equal("No soul to swap with", MessageHud.instance.Shown.Last());

            Shoot(player); Shoot(player, 3f);
            // With three ghosts but 20 stamina, the swap is refused and the count is kept.
            player.m_stamina = 20f;
            Press(KeyCode.E);
            Assert.Equal("Not enough stamina", MessageHud.instance.Shown.Last());
            Assert.Equal(3, Zdo(player).GetInt(Count));

            player.m_stamina = 75f;
            // Position of ghost 1 before the swap.
            var guard = GameObject.Find("HE_HelGhost_1").transform.position;
            Press(KeyCode.E);
            // The player lands 0.1 m below ghost 1's position and one ghost is spent; with 75
            // stamina the swap costs two-fifths, 30, leaving 45.
            Assert.Equal(guard - Vector3.up * 0.1f, player.transform.position);
            Assert.Equal(2, Zdo(player).GetInt(Count));
            Assert.Equal(75f - 0.4f * 75f, player.GetStamina(), 1);
            Assert.NotNull(GameObject.Find("HelOath_SoulSwapFx"));

            // Replaying the swap RPC on another peer's player adds one more swap effect there.
            var swap = Sent(player, "HE_HelGhostSoulSwap_v3");
            var other = Other(3, Zdo(player).GetString("he_hel_body_0_v1"));
            int effects = UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == "HelOath_SoulSwapFx");
            other.m_nview.ReceiveFrom(2, "HE_HelGhostSoulSwap_v3", swap);
            Assert.True(UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == "HelOath_SoulSwapFx") > effects);
        }

        [Fact]
        public void HelOathHitsGoToTheTargetsOwnerWhichReportsTheHealthLost()
        {
            Host.Start();
            var player = Archer();
            var enemy = Enemy(30f);
            Shoot(player);
            // The owner applies the hit through HE_HelOathDamage_v1 and reports the health lost
            // back to the shooter, 94 in the report's second parameter.
            Assert.Equal(5000f - Arrow, enemy.GetHealth(), 2);
            Assert.Contains(enemy.m_nview.Sent, s => s.method == "HE_HelOathDamage_v1");
            Assert.Equal(Arrow, (float)Sent(player, "HE_HelOathDamageReport_v1")[1], 2);

            // Once the enemy belongs to peer 2, this client leaves its health alone, so the second
            // shot does not lower it locally.
            enemy.m_nview.GetZDO().SetOwner(2);
            Shoot(player);
            Assert.Equal(5000f - Arrow, enemy.GetHealth(), 2);

            var other = Enemy(30f, 5f);
            // A crossbow shot from a new spot deals 22 through the plain hit path, with no Hel
            // RPC.
            player.transform.position = new Vector3(5f, 0f, 0f);
            player.EquipItem(player.GetInventory().AddItem("CrossbowArbalest", 1, 1, 0, 0, ""));
            Shoot(player);
            Assert.Equal(5000f - 22f, other.GetHealth(), 2);
            Assert.DoesNotContain(other.m_nview.Sent, s => s.method == "HE_HelOathDamage_v1");
        }

        [Fact]
        public void HelsTouchStatusIsInTheObjectDb()
        {
            Host.Start();
            // The status effect is registered in ObjectDB with a localized name and tooltip.
            var touch = ObjectDB.instance.m_StatusEffects.Single(s => s.name == "SE_HelOathTouch");
            Assert.Equal("Hel's Touch I", Localization.instance.Localize(touch.m_name));
            Assert.Equal("Marked by Hel's Oath.", Localization.instance.Localize(touch.m_tooltip));
        }

        [Fact]
        public void SoulChargeDamageGrowsWithTheBossesDefeated()
        {
            Host.Start();
            // The required damage is 150 with no boss keys and 300 after two boss keys.
            Assert.Equal(150f, HelOathConfiguration.RequiredDamage);
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            Assert.Equal(300f, HelOathConfiguration.RequiredDamage);
            // With no ZoneSystem instance, the required damage reads 750.
            UnityEngine.Object.Destroy(ZoneSystem.instance);
            ZoneSystem.instance = null;
            Assert.Equal(750f, HelOathConfiguration.RequiredDamage);
        }
    }
}
