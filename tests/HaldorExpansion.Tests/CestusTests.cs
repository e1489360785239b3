/*
 * Exercises the Cestus weapon's Facebreaker cast and its side effects by driving a started host
 * through simulated key presses and frames. StartWithWeapon starts the host with a weapon
 * equipped, and Enemy places Target characters along the z axis. Input and EngineLoop play the key
 * hold and release, and the tests then read stamina, the RPCs logged on each ZNetView, positions
 * along z, stagger counts and the clash status effect. Some tests skip the input path: Send hands
 * a pull request straight to a target's view, and CestusStateStore gives direct access to the
 * player's casting flag, charge and shield.
 */
using System.Linq;
using HaldorExpansion.Features.Cestus;
using UnityEngine;
using Xunit;

namespace HaldorExpansion.Tests
{
    public class CestusTests
    {
        /// <summary>
        /// RPC name the cast sends to each target it pulls; tests count entries with this method in
        /// a target's sent log.
        /// </summary>
        private const string PullRpc = "valrator_he_cestus_facebreaker_pull_v1";
        /// <summary>
        /// Hash of the status effect a pulled target receives; Slowed looks the effect up by this
        /// hash.
        /// </summary>
        private static readonly int SlowHash = "valrator_he_cestus_facebreaker_clash".GetStableHashCode();

        /// <summary>A creature that counts the staggers it takes.</summary>
        public class Target : Character
        {
            /// <summary>
            /// Counts calls instead of running the base stagger, so tests can assert exactly how
            /// many staggers a target took.
            /// </summary>
            public int Staggers;
            public override void Stagger(Vector3 forceDirection) => Staggers++;
        }

        /// <summary>
        /// Adds one of the prefab to the local player's inventory and equips it, then runs one
        /// frame so the equip has taken effect before the test acts.
        /// </summary>
        private static Player StartWithWeapon(string prefab = CestusItemRegistration.PrefabName)
        {
            Host.Start();
            var player = Player.m_localPlayer;
            player.EquipItem(player.GetInventory().AddItem(prefab, 1, 1, 0, 0, ""));
            EngineLoop.Frame();
            return player;
        }

        /// <summary>
        /// Builds a bare character at (x, 0, z) with a network view, rigidbody and collider; the
        /// faction and boss flag let tests make targets the cast is expected to skip, such as a
        /// boss or one in the Players faction.
        /// </summary>
        private static Target Enemy(float x, float z, Character.Faction faction = Character.Faction.ForestMonsters, bool boss = false)
        {
            var go = new GameObject("Greyling");
            go.transform.position = new Vector3(x, 0f, z);
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<CapsuleCollider>();
            var target = go.AddComponent<Target>();
            target.m_faction = faction;
            target.m_boss = boss;
            return target;
        }

        /// <summary>
        /// True while the target carries the status effect hashed in SlowHash.
        /// </summary>
        private static bool Slowed(Character c) => c.GetSEMan().GetStatusEffect(SlowHash) != null;
        /// <summary>
        /// Targets are laid out along z, so positive values mean ahead of the player and negative
        /// values mean behind.
        /// </summary>
        private static float Along(Character c) => c.transform.position.z;

        /// <summary>Holds the Facebreaker key (right mouse button) for a few frames, releases it and lets the release be confirmed.</summary>
        private static void AimAndRelease()
        {
            Input.Press(KeyCode.Mouse1);
            // Three frames are long enough for the aiming preview to appear, as the first test
            // checks.
            EngineLoop.Run(3);
            Input.Release(KeyCode.Mouse1);
            // Six frames after the release cover the cast, its stamina cost and the pull RPCs, as
            // the first test checks.
            EngineLoop.Run(6);
        }

        [Fact]
        public void ReleasingTheFacebreakerKeyCastsAndPullsTheEnemiesInTheStrip()
        {
            var player = StartWithWeapon();
            // ahead at x 1.7 lies inside the strip while wide at x 2.1 lies outside, so the
            // strip's half-width falls between the two. behind at z -3 shows the strip also
            // reaches back, while the boss and the Players-faction target must be skipped although
            // they lie in it.
            var ahead = Enemy(1.7f, 5f);
            var behind = Enemy(0f, -3f);
            var wide = Enemy(2.1f, 3f);
            var boss = Enemy(0f, 4f, boss: true);
            var tame = Enemy(0f, 2f, Character.Faction.Players);
            float stamina = player.GetStamina();

            Input.Press(KeyCode.Mouse1);
            EngineLoop.Run(3);
            // The preview object exists only while the key is held and is gone once the release is
            // handled.
            Assert.NotNull(GameObject.Find("HE_FacebreakerPreview_LocalOnly"));
            Input.Release(KeyCode.Mouse1);
            EngineLoop.Run(6);
            Assert.Null(GameObject.Find("HE_FacebreakerPreview_LocalOnly"));
            // The cast costs close to 20 stamina: the range accepts a loss between 19.5 and 20.
            Assert.InRange(player.GetStamina(), stamina - 20f, stamina - 19.5f);
            // Each target in the strip gets exactly one pull request, and the excluded targets get
            // no RPC of any kind.
            foreach (var target in new[] { ahead, behind }) Assert.Single(target.m_nview.Sent, s => s.method == PullRpc);
            foreach (var target in new[] { wide, boss, tame }) Assert.Empty(target.m_nview.Sent);
            EngineLoop.RunSeconds(0.7f);

            // After 0.7 s both pulled targets have been drawn toward the player: ahead from z 5 to
            // under 2, and behind from z -3 to above -2.
            Assert.True(Along(ahead) < 2f && Along(behind) > -2f);

            // The cooldown holds the next release back.
            stamina = player.GetStamina();
            // A second cast right away must spend no stamina and send no second pull to ahead.
            AimAndRelease();
            Assert.True(player.GetStamina() >= stamina);
            Assert.Single(ahead.m_nview.Sent, s => s.method == PullRpc);
        }

        [Theory]
        [InlineData("tired")]
        [InlineData("use")]
        [InlineData("axe")]
        public void NoCastWithoutStaminaWhileUsingOrWithoutTheCestus(string state)
        {
            // Three cases: tired leaves 15 stamina, below the cost of about 20; use holds the
            // interaction key while hovering over Haldor; axe equips a bronze axe instead of the
            // Cestus.
            var player = StartWithWeapon(state == "axe" ? "AxeBronze" : CestusItemRegistration.PrefabName);
            var enemy = Enemy(0f, 4f);
            if (state == "tired") player.m_stamina = 15f;
            if (state == "use") { player.m_hovering = StandInWorld.Haldor.gameObject; Input.Press(KeyCode.E); }
            float stamina = player.GetStamina();

            AimAndRelease();
            // E is released only after the cast attempt, so in the use case it stays held
            // throughout.
            Input.Release(KeyCode.E);
            EngineLoop.RunSeconds(0.7f);

            // A refused cast leaves stamina as it was and the enemy unslowed at its starting z of
            // 4.
            Assert.True(player.GetStamina() >= stamina);
            Assert.False(Slowed(enemy));
            Assert.Equal(4f, Along(enemy));
        }

        [Fact]
        public void PullDrawsTheTargetInThenSlowsItAndAClashStaggersAndPushesBack()
        {
            StartWithWeapon();
            // A lone target gives a plain pull with no clash.
            var single = Enemy(0f, 5f);
            AimAndRelease();
            EngineLoop.RunSeconds(0.6f);
            // The target starting at z 5 ends 0.6 to 0.85 ahead of the player, with its z velocity
            // zeroed so it stops there; it is slowed and never staggered.
            Assert.InRange(Along(single), 0.6f, 0.85f);
            Assert.Equal(0f, single.m_body.linearVelocity.z);
            Assert.True(Slowed(single));
            Assert.Equal(0, single.Staggers);

            // Five seconds pass before the second cast, longer than the cooldown that blocked the
            // immediate recast in the first test.
            EngineLoop.RunSeconds(5f);
            // One target ahead and one behind at equal distance form a clash: each is expected to
            // be staggered once, slowed, and left 0.55 to 1.2 from the player on its own side.
            var ahead = Enemy(0f, 5f);
            var behind = Enemy(0f, -5f);
            AimAndRelease();
            EngineLoop.RunSeconds(0.7f);
            foreach (var target in new[] { ahead, behind })
            {
                Assert.Equal(1, target.Staggers);
                Assert.True(Slowed(target));
                Assert.InRange(Mathf.Abs(Along(target)), 0.55f, 1.2f);
            }
        }

        /// <summary>The target's owner checks each pull request as it arrives.</summary>
        [Theory]
        [InlineData("sender")]
        [InlineData("origin")]
        [InlineData("side")]
        [InlineData("kinematic")]
        [InlineData("repeat")]
        public void PullRequestsFailingTheOwnersChecksMoveNothing(string fault)
        {
            var player = StartWithWeapon();
            var target = Enemy(0f, 5f);
            // Each fault breaks one check. sender gives the caster's ZDO another owner, origin
            // claims a cast point 3 m from the player, side clears the front flag, kinematic
            // freezes the target's body, and repeat sends a valid pull first and then a clash
            // request.
            if (fault == "sender") player.m_nview.GetZDO().SetOwner(2);
            if (fault == "kinematic") target.m_body.isKinematic = true;
            if (fault == "repeat") Send(target, Vector3.zero, front: true, clash: false);
            Send(target, fault == "origin" ? new Vector3(0f, 0f, 3f) : Vector3.zero, front: fault != "side", clash: fault == "repeat");
            EngineLoop.RunSeconds(0.7f);

            Assert.Equal(0, target.Staggers);
            // Only the repeat case leaves the target slowed, from its first valid pull; no case
            // staggers it, and every other case leaves it at z 5.
            Assert.Equal(fault == "repeat", Slowed(target));
            if (fault != "repeat") Assert.Equal(5f, Along(target));
        }

        /// <summary>
        /// Writes player ID, origin, forward direction, front flag and clash flag in that order,
        /// then calls the pull RPC on the target's own view.
        /// </summary>
        private static void Send(Character target, Vector3 origin, bool front, bool clash)
        {
            var pkg = new ZPackage();
            pkg.Write(Player.m_localPlayer.GetPlayerID()); pkg.Write(origin); pkg.Write(Vector3.forward); pkg.Write(front); pkg.Write(clash);
            target.m_nview.InvokeRPC(PullRpc, pkg);
        }

        [Fact]
        public void CastLockZeroesControlsAndRefusesAttacksAndAimingDropsTheBlock()
        {
            var player = StartWithWeapon();
            // Holding the aim key for two frames puts the player into aiming.
            Input.Press(KeyCode.Mouse1);
            EngineLoop.Run(2);
            // While aiming, controls that ask for blocking come out with blocking off, but the
            // forward movement is kept.
            player.SetControls(Vector3.forward, false, false, false, false, true, true, false, false, false, false, false);
            Assert.False(player.m_blocking);
            Assert.Equal(Vector3.forward, player.m_moveDir);
            Input.Release(KeyCode.Mouse1);

            CestusStateStore.TryGet(player, out var state);
            // Setting Casting directly simulates the lock held during a cast.
            state.Casting = true;
            // With the lock on, movement is zeroed, attack and block stay off, and StartAttack
            // refuses.
            player.SetControls(Vector3.forward, true, true, false, false, true, true, true, false, false, false, false);
            Assert.Equal(Vector3.zero, player.m_moveDir);
            Assert.False(player.m_blocking || player.m_attack);
            Assert.False(player.StartAttack(null, false));
        }

        [Fact]
        public void AdrenalineBarShowsTheCestusChargeOrHidesForTheLocalPlayerOnly()
        {
            var player = StartWithWeapon();
            // Both players get the same adrenaline values, so the test can tell which numbers come
            // from the Cestus charge.
            player.m_adrenaline = 7f; player.m_maxAdrenaline = 50f;
            var other = new GameObject("Other").AddComponent<Player>();
            other.m_adrenaline = 7f; other.m_maxAdrenaline = 50f;

            // While the charge is zero, both values read 0, hiding the bar.
            Assert.Equal((0f, 0f), (player.GetAdrenaline(), player.GetMaxAdrenaline()));
            CestusStateStore.TryGet(player, out var state);
            state.Charge = 42f;
            // With charge 42 the local player's bar shows 42 out of 100, while the other player
            // keeps its own 7 out of 50.
            Assert.Equal((42f, 100f), (player.GetAdrenaline(), player.GetMaxAdrenaline()));
            Assert.Equal((7f, 50f), (other.GetAdrenaline(), other.GetMaxAdrenaline()));

            // Unequipping the Cestus brings back the player's own adrenaline values after a frame.
            player.UnequipItem(player.GetCurrentWeapon());
            EngineLoop.Frame();
            Assert.Equal((7f, 50f), (player.GetAdrenaline(), player.GetMaxAdrenaline()));
        }

        [Fact]
        public void ShieldAbsorbsIncomingDamageAndShowsOnTheHealthBar()
        {
            var player = StartWithWeapon();
            CestusStateStore.TryGet(player, out var state);
            state.Shield = 3f;
            EngineLoop.Frame();
            // A 3-point shield shows as an overlay on the fast health bar, with its right anchor
            // at 3 / max health.
            var overlay = Hud.instance.m_healthBarFast.transform.Find("HaldorExpansion_CestusShield");
            Assert.True(overlay.gameObject.activeSelf);
            Assert.Equal(3f / player.GetMaxHealth(), ((RectTransform)overlay).anchorMax.x, 3);

            float health = player.GetHealth();
            var hit = new HitData();
            hit.m_damage.m_blunt = 4f;
            // A 4-point blunt hit spends the 3-point shield and takes 1 from health; the overlay
            // hides on the next frame.
            player.Damage(hit);
            Assert.Equal(health - 1f, player.GetHealth(), 3);
            EngineLoop.Frame();
            Assert.False(overlay.gameObject.activeSelf);

            // The second hit meets no shield and takes the full 4, so health ends 5 below the
            // start.
            player.Damage(hit);
            Assert.Equal(health - 5f, player.GetHealth(), 3);
        }

        /// <summary>
        /// The axe case gives a baseline freeze of 0.15 s after a hit, while the Cestus is expected
        /// to leave the freeze timer at 0.
        /// </summary>
        [Theory]
        [InlineData(CestusItemRegistration.PrefabName, 0f)]
        [InlineData("AxeBronze", 0.15f)]
        public void CestusAttacksHaveNoHitStop(string weapon, float freeze)
        {
            var player = StartWithWeapon(weapon);
            // An enemy 1 m ahead is within reach of the swing.
            Enemy(0f, 1f);
            Assert.True(player.StartAttack(null, false));
            EngineLoop.RunSeconds(0.6f);
            Assert.Equal(freeze, player.m_freezeFrameTimer, 3);
        }

        [Fact]
        public void SoundAndEffectsGoToOtherPlayersAndComeFromTheCastersOwnerOnly()
        {
            var player = StartWithWeapon();
            Enemy(0f, 5f); Enemy(0f, -5f);
            AimAndRelease();
            // With targets ahead and behind, the caster sends two sound RPCs and then a clash
            // effect RPC, in that order.
            Assert.Equal(new[] { "valrator_he_cestus_facebreaker_sound_v2", "valrator_he_cestus_facebreaker_sound_v2", "valrator_he_cestus_facebreaker_fx_clash_v1" },
                player.m_nview.Sent.Select(s => s.method));

            var go = new GameObject("Remote");
            go.transform.position = new Vector3(3f, 0f, 0f);
            // A remote player whose ZDO is owned by peer 2.
            go.AddComponent<ZNetView>().GetZDO().SetOwner(2);
            var remote = go.AddComponent<Player>();
            remote.SetPlayerID(2, "Remote");
            // Messages from peer 3, which does not own the remote player, are ignored: no audio
            // child is created and no effect spawns.
            remote.m_nview.ReceiveFrom(3, "valrator_he_cestus_facebreaker_sound_v2", 1);
            remote.m_nview.ReceiveFrom(3, "valrator_he_cestus_facebreaker_fx_start_v1", Vector3.forward);
            Assert.Null(remote.transform.Find("HE_Facebreaker_EmbeddedAudio"));
            Assert.Null(GameObject.Find("HE_Facebreaker_AirGrab_LocalVFX"));

            // The same messages from the owner, peer 2, build the audio and effect objects.
            remote.m_nview.ReceiveFrom(2, "valrator_he_cestus_facebreaker_sound_v2", 1);
            remote.m_nview.ReceiveFrom(2, "valrator_he_cestus_facebreaker_fx_start_v1", Vector3.forward);
            remote.m_nview.ReceiveFrom(2, "valrator_he_cestus_facebreaker_fx_clash_v1", 1);
            remote.m_nview.ReceiveFrom(2, "valrator_he_cestus_facebreaker_sound_v2", 2);
            var sound = remote.transform.Find("HE_Facebreaker_EmbeddedAudio").GetComponents<AudioSource>();
            // Both audio sources are playing after the sound messages.
            Assert.True(sound[0].isPlaying && sound[1].isPlaying);
            EngineLoop.RunSeconds(1f);
            // After a second the first source is silent and the second is at full volume.
            Assert.Equal((0f, 1f), (sound[0].volume, sound[1].volume));
            var fx = GameObject.Find("HE_Facebreaker_AirGrab_LocalVFX");
            // The clash message has turned on the pressure-pulse line of the effect.
            Assert.True(fx.transform.Find("Facebreaker_ClashPressurePulse").GetComponent<LineRenderer>().enabled);
        }
    }
}
