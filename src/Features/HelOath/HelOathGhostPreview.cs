using System;
using HarmonyLib;
using UnityEngine;

namespace HaldorExpansion.Features.HelOath
{
    internal static class HelOathGhostPreview
    {
        private const string CountKey = "he_hel_ghost_count_v2";
        private const string VisibleKey = "he_hel_ghost_visible_v3";
        private static readonly HelOathGhostState State = new HelOathGhostState();
        private static readonly HelOathGhostRoster Roster = new HelOathGhostRoster(HelOathGhostRules.Limit);
        private static readonly string[] BodyKeys =
        {
            "he_hel_body_0_v1",
            "he_hel_body_1_v1",
            "he_hel_body_2_v1"
        };
        private static string soulEpoch = Guid.NewGuid().ToString("N");
        private static ItemDrop.ItemData weapon;
        private static Player owner;
        private static bool renderFailureLogged;

        internal static string BodyToken(Player player, int index)
        {
            if (player == Player.m_localPlayer) return Roster.Token(index);
            ZNetView view = HelOathNetwork.View(player);
            return view != null && view.IsValid()
                ? view.GetZDO().GetString(BodyKeys[index], "")
                : "";
        }

        internal static string SoulEpoch(Player player)
        {
            Adopt(player);
            return soulEpoch;
        }

        internal static bool Eligible(Player player)
        {
            return player != null && !player.IsDead() && !player.IsTeleporting() &&
                !player.InCutscene() && HelOathRuntime.Equipped(player) &&
                player.GetCurrentWeapon().m_quality >= HelOathGhostRules.RequiredQuality;
        }

        internal static void Register(Player player, ZNetView view)
        {
            if (view.IsOwner())
            {
                view.GetZDO().Set(CountKey, 0);
                view.GetZDO().Set(VisibleKey, false);
            }
            if (player.GetComponent<HelOathOwnerCleanup>() == null)
                player.gameObject.AddComponent<HelOathOwnerCleanup>().Owner = player;
        }

        internal static void ResetOwner(Player player)
        {
            if (owner != player) return;
            State.Reset();
            Roster.Update(0);
            owner = null;
            weapon = null;
            // Do not editorially bless the old weapon's pool. Death, swap, or
            // equipment loss must make every soul from it useless after respawn.
            soulEpoch = Guid.NewGuid().ToString("N");
        }

        internal static void OnConfirmedHit(Player player, string epoch, float damage)
        {
            if (player == null || player != Player.m_localPlayer) return;
            Adopt(player);
            if (epoch != soulEpoch) return;
            State.Hit(Time.time, Eligible(player), damage, HelOathConfiguration.RequiredDamage);
            Publish(player);
        }

        private static void Adopt(Player player)
        {
            bool alive = player != null && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene();
            ItemDrop.ItemData equippedWeapon = Eligible(player) ? player.GetCurrentWeapon() : null;
            bool changedOwner = owner != player;
            if (changedOwner || !alive) { State.Reset(); Roster.Update(0); }
            if (changedOwner || weapon != equippedWeapon)
            {
                soulEpoch = Guid.NewGuid().ToString("N");
                player?.GetComponent<HelOathGhostCompanions>()?.CancelShots();
            }
            owner = player;
            weapon = equippedWeapon;
        }

        private static void Publish(Player player)
        {
            Roster.Update(State.Count);
            ZNetView view = HelOathNetwork.View(player);
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            if (view.GetZDO().GetInt(CountKey, 0) != State.Count) view.GetZDO().Set(CountKey, State.Count);
            bool eligible = Eligible(player);
            if (view.GetZDO().GetBool(VisibleKey, false) != eligible) view.GetZDO().Set(VisibleKey, eligible);
            for (int i = 0; i < BodyKeys.Length; i++)
                if (view.GetZDO().GetString(BodyKeys[i], "") != Roster.Token(i))
                    view.GetZDO().Set(BodyKeys[i], Roster.Token(i));
        }

        internal static void UpdatePlayer(Player player)
        {
            if (player == null) return;
            if (player == Player.m_localPlayer)
            {
                Adopt(player);
                State.Update(Time.time, Eligible(player));
                Publish(player);
            }
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;

            ZNetView networkView = HelOathNetwork.View(player);
            int count = networkView != null && networkView.IsValid() &&
                !player.IsDead() && !player.IsTeleporting()
                ? Mathf.Clamp(networkView.GetZDO().GetInt(CountKey, 0), 0, HelOathGhostRules.Limit)
                : 0;
            var ghosts = player.GetComponent<HelOathGhostCompanions>();
            bool eligible = networkView != null && networkView.IsValid() &&
                networkView.GetZDO().GetBool(VisibleKey, false);
            if ((count == 0 || !eligible) && ghosts == null) return;
            if (ghosts == null)
                ghosts = player.gameObject.AddComponent<HelOathGhostCompanions>();
            ghosts.SetCount(player, count, eligible);
        }

        internal static bool SpendSwapSoul(Player player, int index, string token)
        {
            if (player == null || player != Player.m_localPlayer || owner != player) return false;
            int count = State.Count;
            if (index < 0 || index >= count || string.IsNullOrEmpty(token) ||
                Roster.Token(index) != token || !State.SpendOne()) return false;
            Roster.RemoveAt(index, count);
            Publish(player);
            return true;
        }

        internal static void OnShot(Projectile projectile, HelOathShot shot)
        {
            Player player = shot.Owner;
            if (player != Player.m_localPlayer || !Eligible(player) || shot.Echo) return;
            Adopt(player);
            State.Update(Time.time, true);
            int count = State.Count;
            if (count == 0) return;
            Publish(player);
            var ghosts = player.GetComponent<HelOathGhostCompanions>();
            if (ghosts == null) ghosts = player.gameObject.AddComponent<HelOathGhostCompanions>();
            ghosts.SetCount(player, count, true);
            bool ultimate = shot.Special;
            if (ultimate) { State.Consume(); ghosts.InterruptForUltimate(); }
            ghosts.Schedule(HelOathGhostShot.Capture(projectile, shot), count);
            if (ultimate) Publish(player);
        }

        internal static void LogRenderFailure(Exception error)
        {
            if (renderFailureLogged) return;
            renderFailureLogged = true;
            if (HaldorExpansionPlugin.Log != null)
                HaldorExpansionPlugin.Log.LogWarning("[Hel Ghost Preview] Could not create spectral visual: " + error);
        }
    }

    internal sealed class HelOathOwnerCleanup : MonoBehaviour
    {
        internal Player Owner;
        private void OnDisable() { HelOathGhostPreview.ResetOwner(Owner); }
        private void OnDestroy() { HelOathGhostPreview.ResetOwner(Owner); }
    }
}
