/*
 * Runs the local player's Ragnarok cast. Update polls the hotkey each frame. When every gate
 * passes, StartCast locks input, starts the aura and weather effects and runs CastRoutine on the
 * plugin's coroutine host. The routine plays an emote, waits out the cast time, consumes all debt,
 * then drops meteors one at a time around the player's position at release. Meteors are sized by
 * BerserkerRagnarokMath from the debt captured at activation. The static fields describe the
 * single cast in progress, and both Reset and the routine's finally block return them to idle.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using HaldorExpansion.Compatibility;
namespace HaldorExpansion.Features.Berserker
{
    internal static class BerserkerRagnarokRuntime
    {
        private const string MeteorPrefabName = "projectile_meteor";
        private const string CastEmote = "cheer";
        private const float MeteorSpawnHeight = 38f;
        private const float MeteorHorizontalDistanceMin = 18f;
        private const float MeteorHorizontalDistanceMax = 24f;
        private const float MeteorLateralJitter = 4f;
        private const float MeteorVelocity = 30f;
        private const float MeteorInterval = 0.6f;
        private const float MeteorPushForce = 45f;
        /// <summary>
        /// These members are resolved by reflection once. If any lookup yields null, Update returns
        /// early and no cast can start.
        /// </summary>
        private static readonly MethodInfo GetButtonDown = AccessTools.Method(AccessTools.TypeByName("ZInput"), "GetButtonDown", new Type[] { typeof(string) });
        private static readonly MethodInfo TakeInput = AccessTools.Method(typeof(Player), "TakeInput");
        private static readonly MethodInfo StopEmote = AccessTools.Method(typeof(Player), "StopEmote", Type.EmptyTypes);
        /// <summary>
        /// State of the one cast that may be running; while casting is true, Update will not start
        /// another.
        /// </summary>
        private static Coroutine castRoutine;
        private static bool casting;
        private static float inputLockedUntil;
        internal static bool IsCasting => casting;
        /// <summary>
        /// True only for the local player, during a cast, until the cast duration has passed; once
        /// the meteors start falling, input is free again.
        /// </summary>
        internal static bool IsInputLocked(Player player)
        {
            return player != null && player == Player.m_localPlayer && casting && Time.time < inputLockedUntil;
        }
        internal static void Update(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead())
                return;

            if (casting)
                return;

            if (BerserkerConfiguration.RagnarokButton == null || GetButtonDown == null || TakeInput == null)
                return;

            if (!BerserkerEquipment.Equipped(player) || !BerserkerRuntime.State.Frenzy)
                return;

            if (!BerserkerCloakRuntime.HasEquipped(player))
                return;

            // The 0.0001 slack lets a debt that lands just under the threshold through
            // floating-point sums still qualify.
            if (BerserkerRuntime.Debt.Amount + 0.0001d < BerserkerConfiguration.RagnarokMinimumDebtValue)
                return;

            if (player.IsTeleporting() || player.InCutscene() || player.InAttack() || player.InDodge())
                return;

            // The player must be taking input, and no other ability interaction may claim the
            // press, before the button is read.
            if (!(bool)TakeInput.Invoke(player, null) || Patches.AbilityInteractionPriority.ShouldSuppress(player))
                return;

            if (!(bool)GetButtonDown.Invoke(null, new object[] { BerserkerConfiguration.RagnarokButton.Name }))
                return;

            StartCast(player);
        }
        internal static void Reset(Player player)
        {
            // The stop broadcast is only sent if a cast or routine was actually active, so calling
            // Reset again while idle sends nothing.
            bool wasCasting = casting || castRoutine != null;
            if (castRoutine != null && HaldorExpansionPlugin.Instance != null)
                HaldorExpansionPlugin.Instance.StopCoroutine(castRoutine);
            castRoutine = null;
            casting = false;
            inputLockedUntil = 0f;
            if (wasCasting && player != null)
                BerserkerEffects.BroadcastRagnarokStop(player);
            if (player != null && player == Player.m_localPlayer && player.InEmote())
                StopCastEmote(player);
        }
        private static void StartCast(Player player)
        {
            if (HaldorExpansionPlugin.Instance == null)
                return;

            // Duration, debt and inferno strength are captured now; debt changes during the
            // wind-up do not alter meteor count, radius or damage.
            float castSeconds = BerserkerConfiguration.RagnarokCastDurationValue;
            double debt = BerserkerRuntime.Debt.Amount;
            float inferno = BerserkerWrathEffects.CaptureInfernoStrength(player);
            casting = true;
            inputLockedUntil = Time.time + castSeconds;
            BerserkerRagnarokFx.BeginLocalSkywardAura(player, inferno);
            BerserkerRagnarokWeather.Begin(player);
            castRoutine = HaldorExpansionPlugin.Instance.StartCoroutine(CastRoutine(player, castSeconds, debt, inferno));
        }
        private static IEnumerator CastRoutine(
            Player player,
            float castSeconds,
            double debtAtActivation,
            float auraStrength)
        {
            try
            {
                player.StartEmote(CastEmote, true);
                // Pending attack and block flags are cleared through reflection as the cast emote
                // starts.
                ClearHumanoidAttackState(player);
                ClearHumanoidBlockState(player);
                BerserkerEffects.BroadcastRagnarokCast(
                    player,
                    castSeconds,
                    BerserkerRagnarokMath.MeteorImpactRadius(debtAtActivation),
                    auraStrength);
                yield return new WaitForSeconds(castSeconds);
                // After the wait the player may be dead or no longer local; ending here still runs
                // the finally block, which resets state.
                if (player == null || player != Player.m_localPlayer || player.IsDead())
                    yield break;

                GameObject meteorPrefab = GetMeteorPrefab();
                if (meteorPrefab == null)
                    yield break;

                // The strike centres on where the player stands at release, not where the cast
                // began.
                Vector3 center = player.transform.position;
                // All debt is spent here. If none was left, the cast ends before the exhaustion,
                // release effects or any meteor.
                if (BerserkerRuntime.Debt.ConsumeAll() <= 0d)
                    yield break;
                StopCastEmote(player);
                BerserkerRagnarokExhaustion.Apply(player);
                BerserkerEffects.BroadcastRagnarokRelease(player, center, debtAtActivation);
                BerserkerRuntime.ConsumeWrathForRagnarok(player);
                player.Message(MessageHud.MessageType.Center, "$msg_valrator_he_berserker_ragnarok_cast");
                // Sizing uses debtAtActivation, not the amount ConsumeAll returned.
                int meteorCount = BerserkerRagnarokMath.MeteorCount(debtAtActivation);
                float meteorDamage = BerserkerRagnarokMath.PerMeteorDamage(debtAtActivation);
                float impactRadius = BerserkerRagnarokMath.MeteorImpactRadius(debtAtActivation);
                float explosionRadius = BerserkerRagnarokMath.MeteorExplosionRadius(debtAtActivation);
                if (meteorCount <= 0 || meteorDamage <= 0f)
                    yield break;

                // One meteor falls every 0.6 s, so 21 meteors take 20 gaps, or 12 s. There is no
                // wait after the last meteor, and the loop stops early if the player dies.
                for (int i = 0; i < meteorCount; i++)
                {
                    if (player == null || player.IsDead())
                        yield break;
                    SpawnMeteor(
                        player,
                        meteorPrefab,
                        center,
                        meteorDamage,
                        impactRadius,
                        explosionRadius);
                    if (i + 1 < meteorCount)
                        yield return new WaitForSeconds(MeteorInterval);
                }
            }
            finally
            {
                // This runs whether the routine finishes, breaks early or throws, so the cast
                // state always returns to idle along those paths.
                if (player != null)
                    BerserkerEffects.BroadcastRagnarokStop(player);
                if (player != null && player == Player.m_localPlayer && player.InEmote())
                    StopCastEmote(player);
                castRoutine = null;
                casting = false;
                inputLockedUntil = 0f;
            }
        }
        /// <summary>
        /// The game's emote-stop method is called through reflection. An exception it throws is
        /// logged as a warning rather than ending the caller.
        /// </summary>
        private static void StopCastEmote(Player player)
        {
            if (player == null || StopEmote == null)
                return;

            try
            {
                StopEmote.Invoke(player, null);
            }
            catch (TargetInvocationException exception)
            {
                HaldorExpansionPlugin.Log?.LogWarning("[Berserker] Ragnarok could not stop cast emote: " + (exception.InnerException ?? exception).Message);
            }
        }
        internal static void ClearHumanoidAttackState(Humanoid humanoid)
        {
            if (humanoid == null)
                return;

            ReflectionAccess.SetFieldIfExists(humanoid, "m_attack", false);
            ReflectionAccess.SetFieldIfExists(humanoid, "m_secondaryAttack", false);
            ReflectionAccess.SetFieldIfExists(humanoid, "m_attackHold", false);
        }
        internal static void ClearHumanoidBlockState(Humanoid humanoid)
        {
            if (humanoid == null)
                return;

            ReflectionAccess.SetFieldIfExists(humanoid, "m_blocking", false);
            ReflectionAccess.SetFieldIfExists(humanoid, "m_blockTimer", 0f);
        }
        /// <summary>
        /// Checks that the prefab carries a Projectile component before spawning, so SpawnMeteor is
        /// not called with an unusable prefab.
        /// </summary>
        private static GameObject GetMeteorPrefab()
        {
            if (ZNetScene.instance == null)
                return null;

            GameObject prefab = ZNetScene.instance.GetPrefab(MeteorPrefabName);
            if (prefab != null && prefab.GetComponent<Projectile>() != null)
                return prefab;

            HaldorExpansionPlugin.Log?.LogWarning("[Berserker] Ragnarok meteor prefab missing or has no Projectile component: " + MeteorPrefabName);
            return null;
        }
        private static void SpawnMeteor(
            Player player,
            GameObject prefab,
            Vector3 center,
            float damage,
            float impactRadius,
            float explosionRadius)
        {
            if (player == null || prefab == null || damage <= 0f)
                return;
            // The landing point is uniform inside a disc of impactRadius around the centre; at
            // 1000 debt that is up to 9 units out.
            Vector2 flatTarget = UnityEngine.Random.insideUnitCircle * impactRadius;
            Vector3 target = center + new Vector3(flatTarget.x, 0f, flatTarget.y);
            Vector3 flatForward = player.GetLookDir();
            flatForward.y = 0f;
            // A look direction that is nearly straight up or down flattens to almost zero, so the
            // body's forward is used instead.
            if (flatForward.sqrMagnitude <= 0.0001f)
            {
                flatForward = player.transform.forward;
                flatForward.y = 0f;
            }
            flatForward.Normalize();
            Vector3 lateral = Vector3.Cross(Vector3.up, flatForward).normalized;
            float distance = UnityEngine.Random.Range(MeteorHorizontalDistanceMin, MeteorHorizontalDistanceMax);
            float jitter = UnityEngine.Random.Range(-MeteorLateralJitter, MeteorLateralJitter);
            // The meteor starts 18–24 units back from its target along the facing, up to 4 units
            // to either side and 38 units up. It therefore falls toward the player's front.
            Vector3 origin = target - flatForward * distance + lateral * jitter + Vector3.up * MeteorSpawnHeight;
            // Aimed straight at the landing point at a fixed speed of 30.
            Vector3 velocity = (target - origin).normalized * MeteorVelocity;
            GameObject meteor = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.LookRotation(velocity));
            Projectile projectile = meteor != null ? meteor.GetComponent<Projectile>() : null;
            if (projectile == null)
            {
                // A spawned object without a Projectile cannot carry the hit, so it is destroyed
                // instead of being left in the scene.
                if (meteor != null)
                    UnityEngine.Object.Destroy(meteor);
                HaldorExpansionPlugin.Log?.LogWarning("[Berserker] Ragnarok meteor prefab has no Projectile component.");
                return;
            }
            HitData hit = new HitData();
            // Lightning, blunt and fire take 45%, 45% and 10%, so combat damage adds up to the
            // per-meteor value.
            hit.m_damage.m_lightning = damage * 0.45f;
            hit.m_damage.m_blunt = damage * 0.45f;
            hit.m_damage.m_fire = damage * 0.10f;
            // Chop and pickaxe each get the full value, with tool tier 4, for damage to trees and
            // rock.
            hit.m_damage.m_chop = damage;
            hit.m_damage.m_pickaxe = damage;
            hit.m_toolTier = 4;
            hit.m_pushForce = MeteorPushForce;
            hit.m_skill = Skills.SkillType.Axes;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.SetAttacker(player);
            projectile.Setup(player, velocity, -1f, hit, player.GetCurrentWeapon(), null);
            // The explosion radius is assigned to m_aoe on the projectile after Setup; at 1000
            // debt it is 6.
            projectile.m_aoe = explosionRadius;
            BerserkerRagnarokMeteorFx.MarkOwnedMeteor(
                meteor,
                Mathf.Clamp(1f + Mathf.Log10(Mathf.Max(1f, damage / 100f)) * .24f,1f,1.75f),player,explosionRadius);
            BerserkerEffects.AttachMeteorVisual(meteor,damage);
        }
    }
}
