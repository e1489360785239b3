/*
 * Tracks the local player's Hel's Oath arrows: each one set up gets a HelOathShot carrying the
 * current soul epoch and is handed to the ghosts (OnShot); while such an arrow hits, Current holds
 * its shot for the damage intercept. Resolve lands a special echo: its direct hit and its splash
 * over Radius, once.
 */
using System;
using System.Runtime.CompilerServices;
using HaldorExpansion.Features.Awakened;
using HarmonyLib;
using UnityEngine;

namespace HaldorExpansion.Features.HelOath
{
    internal static class HelOathProjectile
    {
        /// <summary>
        /// Keyed weakly by projectile, so a shot's entry goes away with its arrow and nothing has
        /// to remove it.
        /// </summary>
        private static readonly ConditionalWeakTable<Projectile, HelOathShot> Shots = new ConditionalWeakTable<Projectile, HelOathShot>();
        /// <summary>
        /// Set by the OnHit prefix and cleared by its finalizer; HelOathNetwork.Intercept reads it
        /// from the Character.Damage prefix that runs inside that OnHit.
        /// </summary>
        [ThreadStatic] internal static HelOathShot Current;

        internal static void Track(Projectile projectile, Character owner, ItemDrop.ItemData item)
        {
            // Only arrows the local player fires from Hel's Oath are tracked; the shot stores the
            // soul epoch current at firing.
            if (!(owner is Player player) || player != Player.m_localPlayer || AwakenedEquipment.Identify(item) != Artifact.HelOath) return;
            var shot = new HelOathShot { Owner = player, SoulEpoch = HelOathGhostPreview.SoulEpoch(player) };
            Shots.Add(projectile, shot);
            HelOathGhostPreview.OnShot(projectile, shot);
        }

        internal static HelOathShot Find(Projectile projectile) => Shots.TryGetValue(projectile, out HelOathShot shot) ? shot : null;

        internal static void Resolve(HelOathShot shot, Vector3 point)
        {
            // The Resolved flag limits each shot to one landing; any later call returns here.
            if (shot.Resolved) return;
            shot.Resolved = true;
            // The direct target takes its stored hit plus the splash, all landing at point.
            if (shot.DirectTarget != null) HelOathNetwork.Send(shot.DirectTarget, shot, shot.DirectHit, shot.Splash, point);
            if (shot.Splash <= 0f || shot.Radius <= 0f) return;
            foreach (Character target in Character.GetAllCharacters())
            {
                // The direct target is skipped so it gets the splash only once; Enemy also drops
                // the owner, players and the dead.
                if (target == shot.DirectTarget || !HelOathNetwork.Enemy(shot.Owner, target)) continue;
                Vector3 center = target.GetCenterPoint();
                // Squared distances avoid a square root: with Radius 4 the limit is 16, so a
                // target 3 away (9) is hit and one 5 away (25) is not.
                if ((center - point).sqrMagnitude > shot.Radius * shot.Radius) continue;
                // A fresh hit carries no damage of its own; Send adds the splash to it as untyped
                // damage.
                var hit = new HitData { m_ranged = true, m_skill = Skills.SkillType.Bows, m_skillRaiseAmount = 0f, m_hitType = HitData.HitType.PlayerHit };
                hit.SetAttacker(shot.Owner);
                HelOathNetwork.Send(target, shot, hit, shot.Splash, center);
            }
        }
    }

    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class HelOathProjectileSetupPatch
    {
        private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item) => HelOathProjectile.Track(__instance, owner, item);
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class HelOathProjectileHitPatch
    {
        /// <summary>
        /// Untracked projectiles leave Current null, so Intercept routes nothing for them.
        /// </summary>
        private static void Prefix(Projectile __instance) => HelOathProjectile.Current = HelOathProjectile.Find(__instance);

        /// <summary>
        /// A finalizer runs even when OnHit throws, so Current never outlives the hit; the
        /// exception is returned and therefore rethrown unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            HelOathProjectile.Current = null;
            return __exception;
        }
    }
}
