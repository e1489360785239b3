/*
 * Routes Reckoning hits through a custom RPC, so the target's owner resolves the damage and
 * reports back the amount dealt. TryIntercept runs for the attacker: it adds the debt bonus to
 * slash damage, sends the serialized hit with an AwakenedCombat token to the target's view and
 * commits the debt. ReceiveDamage, on the target's owner, validates the sender and applies the hit
 * through the native damage RPC while it measures the damage dealt. It then sends that amount to
 * the attacker's heal RPC. Register must run for a character before either RPC can reach its view.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using HaldorExpansion.Features.Awakened;
namespace HaldorExpansion.Features.Berserker
{
    internal static class BerserkerReckoningNetwork
    {
        private static ZNetView View(Character character)
        {
            if (character == null || CharacterView == null) return null;
            // Reads the character's m_nview field by reflection; returns null if the field was not
            // found.
            return CharacterView.GetValue(character) as ZNetView;
        }
        internal static void Register(Character character)
        {
            ZNetView view = View(character);
            if (view == null || !view.IsValid()) return;
            AwakenedCombat.Register(character, view);
            // Every character gets the damage RPC; only players also get the heal RPC and the
            // effect handlers.
            view.Register<ZPackage>("valrator_he_berserker_reckoning_damage_v1", (sender, package) => ReceiveDamage(character, view, sender, package));
            if (character is Player player)
            {
                BerserkerEffects.Register(player, view);
                BerserkerWrathEffects.Register(player, view);
                BerserkerHelmetLifeStealNetwork.Register(player, view);
                view.Register<Vector3, float>("valrator_he_berserker_reckoning_heal_v1", (sender, point, finalDamage) =>
                {
                    // Only the owner of the player's view applies the heal, so one heal RPC gives
                    // one heal.
                    if (!view.IsOwner()) return;
                    float healed = BerserkerRuntime.ApplyReckoningHeal(player, finalDamage);
                    if (healed > 0f)
                    {
                        try { BerserkerEffects.BroadcastReckoningHeal(player, point, healed); }
                        catch (Exception exception) { HaldorExpansionPlugin.Log?.LogWarning("[Berserker] Reckoning heal VFX failed: " + exception.Message); }
                    }
                });
            }
        }
        internal static bool TryIntercept(Player attacker, Character target, HitData hit)
        {
            if (attacker == null || target == null || hit == null) return false;
            ZNetView view = View(target);
            if (view == null || !view.IsValid()) return false;
            if (!BerserkerRuntime.TryGetReckoningPayload(attacker, out double debt, out float bonus) || bonus <= 0f) return false;
            // The weak spot is looked up from the hit collider; if that fails, the hit goes on
            // without it.
            try { if (WeakSpot != null && HitCollider != null) hit.m_weakSpot = (short)WeakSpot.Invoke(target, new object[] { HitCollider.GetValue(hit) }); }
            catch (Exception) { }
            // The damage block is read into a local, raised and assigned back, which keeps the
            // change even if it is a value type.
            var damage = hit.m_damage;
            damage.m_slash += bonus;
            hit.m_damage = damage;
            hit.SetAttacker(attacker);
            try
            {
                ZPackage package = new ZPackage();
                // The hit is written first and the token after it; ReceiveDamage reads them in the
                // same order.
                hit.Serialize(ref package);
                package.Write(AwakenedCombat.CreateToken(target, hit));
                view.InvokeRPC("valrator_he_berserker_reckoning_damage_v1", package);
                // Debt is committed only after the RPC is sent; if sending throws, false is
                // returned and the debt stays in place.
                BerserkerRuntime.CommitReckoning(attacker, debt);
            }
            catch (Exception exception) { HaldorExpansionPlugin.Log?.LogError("[Berserker] Failed to route Reckoning hit: " + exception); return false; }
            // A visual failure is logged and does not undo the hit or the spent debt.
            try { BerserkerEffects.BroadcastReckoningImpact(attacker, hit.m_point, debt); }
            catch (Exception exception) { HaldorExpansionPlugin.Log?.LogWarning("[Berserker] Reckoning impact VFX failed: " + exception.Message); }
            return true;
        }
        private static void ReceiveDamage(Character target, ZNetView view, long sender, ZPackage package)
        {
            if (target == null || view == null || !view.IsOwner() || package == null || NativeDamage == null) return;
            try
            {
                HitData hit = new HitData();
                hit.Deserialize(ref package);
                if (!(hit.GetAttacker() is Player attacker)) return;
                ZNetView attackerView = View(attacker);
                // The RPC sender must own the attacker's ZDO, so a client cannot report hits on
                // behalf of another player.
                if (attackerView == null || !attackerView.IsValid() || attackerView.GetZDO() == null ||
                    attackerView.GetZDO().GetOwner() != sender)
                    return;
                if (target.IsDead() || target.GetHealth() <= 0f || target.IsTeleporting() || target.InCutscene())
                    return;
                // Players and targets that are not enemies of the attacker take no Reckoning
                // damage.
                if (target.IsPlayer() || !BaseAI.IsEnemy(attacker, target))
                    return;
                float finalDamage = 0f;
                // Records only the first positive, finite damage event that comes from this
                // attacker during resolution.
                Action<float, Character> measure = (damage, source) =>
                {
                    if (finalDamage > 0f || source != attacker) return;
                    if (float.IsNaN(damage) || float.IsInfinity(damage) || damage <= 0f) return;
                    finalDamage = damage;
                };
                target.m_onDamaged += measure;
                try
                {
                    long tokenOwner = package.ReadLong();
                    AwakenedCombat.Resolve(target, attacker, hit, tokenOwner,
                        () => NativeDamage.Invoke(target, new object[] { sender, hit }));
                }
                finally
                {
                    // The handler is removed in finally, so it does not stay on the target if
                    // resolution throws.
                    target.m_onDamaged -= measure;
                }
                // The heal request goes back to the attacker's view only when the hit actually
                // dealt damage.
                if (finalDamage > 0f)
                    attackerView.InvokeRPC(
                        "valrator_he_berserker_reckoning_heal_v1",
                        hit.m_point,
                        finalDamage);
            }
            catch (Exception exception) { HaldorExpansionPlugin.Log?.LogError("[Berserker] Failed to resolve Reckoning hit: " + exception); }
        }
        private static readonly FieldInfo CharacterView = AccessTools.Field(typeof(Character), "m_nview");
        private static readonly MethodInfo WeakSpot = AccessTools.Method(typeof(Character), "FindWeakSpotIndex");
        private static readonly FieldInfo HitCollider = AccessTools.Field(typeof(HitData), "m_hitCollider");
        private static readonly MethodInfo NativeDamage = AccessTools.Method(typeof(Character), "RPC_Damage");
    }
}
