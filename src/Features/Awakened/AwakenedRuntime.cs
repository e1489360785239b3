/*
 * Implements the gameplay effects of awakened artifacts and the networking that reports melee
 * results back to the attacker. AwakenedBalance holds the tuning numbers, and
 * AwakenedConfiguration holds a synced quality threshold that is clamped on every read. Two
 * Harmony postfixes act only for the local player: one heals a player wearing the debt chest while
 * their health is low, and one re-applies the cestus shield after equipment setup. AwakenedCombat
 * sends a qualifying hit with a token to the target's owner. The owner runs the native damage
 * inside an observed context, measures the health lost and returns a receipt. The attacker's
 * Update then turns that receipt into debt or healing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HaldorExpansion.Configuration;
using HaldorExpansion.Features.Cestus;
using HaldorExpansion.Features.DelayedDoom;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HaldorExpansion.Features.Awakened;

internal static class AwakenedAbilityMath
{
    /// <summary>
    /// Returns zero unless there is active debt, every input is finite and positive, and health is
    /// at or below 25% of max. Otherwise it heals 2% of max per second, capped at the missing
    /// health. Example: max 200, health 40, dt 0.5 gives min(160, 200*0.02*0.5) = 2. Health 60 is
    /// 30% of max, so the result is 0.
    /// </summary>
    internal static float DebtRegeneration(float health, float maxHealth, float dt, bool hasDebt)
    {
        if (!hasDebt || !Finite(health) || !Finite(maxHealth) || !Finite(dt) || health <= 0f || maxHealth <= 0f || dt <= 0f
            || health > maxHealth * AwakenedBalance.DelayedDoomChest.HealthThreshold)
            return 0f;
        return Math.Min(maxHealth - health, maxHealth * AwakenedBalance.DelayedDoomChest.HealthPerSecond * dt);
    }

    /// <summary>
    /// Divides by the constant 2, so a normal multiplier of 1 gives a retained fraction of 0.5.
    /// </summary>
    internal static float ShieldRetainedFraction(float normalSetMultiplier) => normalSetMultiplier / AwakenedBalance.PitKingChest.ShieldMultiplier;

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

[HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) })]
internal static class AwakenedDelayedDoomRegenPatch
{
    // __0 is the frame delta passed to UpdateStats. Healing is skipped while DelayedDoomRuntime
    // reports internal damage for this player, so the regeneration does not run during that
    // damage.
    private static void Postfix(Player __instance, float __0)
    {
        if (__instance == null || __instance != Player.m_localPlayer || __instance.IsDead() || __instance.IsTeleporting() || __instance.InIntro()
            || DelayedDoomRuntime.IsDelayedDoomInternalDamage(__instance) || !AwakenedEquipment.Has(__instance, Artifact.DelayedDoomChest))
            return;
        float heal = AwakenedAbilityMath.DebtRegeneration(__instance.GetHealth(), __instance.GetMaxHealth(), __0, DelayedDoomRuntime.HasActiveDebt(__instance));
        if (heal > 0f) __instance.Heal(heal, false);
    }
}

[HarmonyPatch(typeof(Humanoid), "SetupEquipment")]
internal static class AwakenedShieldEquipmentPatch
{
    /// <summary>
    /// Only the local player with a stored cestus state gets the awakened shield recomputed, so the
    /// result follows the newly set up equipment.
    /// </summary>
    private static void Postfix(Humanoid __instance)
    {
        Player? player = __instance as Player;
        if (player == null || player != Player.m_localPlayer) return;
        if (CestusStateStore.ActiveCestusStates.TryGetValue(CestusStateStore.GetCestusStateKey(player), out CestusStateStore.CestusState state))
            CestusShieldRuntime.RefreshAwakenedShield(player, state, null);
    }
}

/// <summary>Balance constants for the awakened artifact effects.</summary>
internal static class AwakenedBalance
{
    internal const float SkillCap = 100f;
    /// <summary>
    /// Read through the clamped config accessor each time, so a changed synced value applies
    /// without restarting.
    /// </summary>
    internal static int QualityThreshold => AwakenedConfiguration.QualityThresholdValue;

    internal static class BerserkerAxe
    {
        internal const float DebtOnKill = 30f;
    }

    internal static class BerserkerHelmet
    {
        internal const float MissingHealthOnKill = 0.10f;
    }

    internal static class BoneCrushers
    {
        internal const float LifeSteal = 0.03f;
    }

    internal static class Brisingamen
    {
        internal const float StaminaRegenBonus = 0.40f;
    }

    internal static class HelheimPelt
    {
        internal const float Stamina = 80f, FallDamageReduction = 0.80f;
    }

    internal static class WoundedBeastCloak
    {
        internal const float Health = 30f, Unarmed = 30f;
    }

    internal static class ShadowCrossbow
    {
        internal const float Sneak = 60f, Crossbows = 30f;
    }
    internal static class ScorchedEnduranceCloak
    {
        internal const HitData.DamageModifier SlashResistance = HitData.DamageModifier.SlightlyResistant;
        internal const float SlashReduction = 0.25f;
    }

    internal static class PitKingChest
    {
        internal const float ShieldMultiplier = 2f;
    }

    internal static class DelayedDoomChest
    {
        internal const float HealthThreshold = 0.25f, HealthPerSecond = 0.02f;
    }
}

internal static class AwakenedConfiguration
{
    internal const int DefaultQualityThreshold = 10;
    private const int MinimumQualityThreshold = 1;
    private const int MaximumQualityThreshold = 1000;

    /// <summary>
    /// Stays null until Register runs; QualityThresholdValue falls back to the default while it is
    /// null.
    /// </summary>
    internal static BepInEx.Configuration.ConfigEntry<int> QualityThreshold = null!;

    internal static void Register(BepInEx.Configuration.ConfigFile config)
    {
        // Synced, so the server's value is used for every client. The acceptable range is 1 to
        // 1000.
        QualityThreshold = config.BindConfig(
            ItemNames.ConfigSection("Awakening", "Пробуждение"),
            "Quality threshold",
            DefaultQualityThreshold,
            "Minimum item upgrade quality required to awaken any artifact. Applies to equipped items and upgrade previews. Changes apply immediately. / Минимальный уровень улучшения для пробуждения всех артефактов. Изменения применяются сразу.",
            synced: true,
            acceptableValues: new BepInEx.Configuration.AcceptableValueRange<int>(MinimumQualityThreshold, MaximumQualityThreshold));
    }

    /// <summary>
    /// Clamps again in case the entry holds an out-of-range value. Example: 0 becomes 1, 5000
    /// becomes 1000, and an unregistered entry gives 10.
    /// </summary>
    internal static int QualityThresholdValue => Math.Max(MinimumQualityThreshold, Math.Min(MaximumQualityThreshold, QualityThreshold?.Value ?? DefaultQualityThreshold));
}

/// <summary>Routes qualifying melee hits through a tokened RPC so the target's owner reports the health loss back to the attacker.</summary>
internal static class AwakenedCombat
{
    /// <summary>
    /// The receipt lifetime limits how long the attacker waits for a report. The replay retention
    /// limits how long the owner remembers a token it has already applied.
    /// </summary>
    private const string DamageRpc = "HaldorAwakenedDirectDamage", ReceiptRpc = "HaldorAwakenedDirectReceipt";
    private const float ReceiptLifetime = 30f, ReplayRetention = 60f;
    /// <summary>
    /// These reflection handles are null if a member is missing, and every use checks for null
    /// first.
    /// </summary>
    private static readonly FieldInfo? CharacterView = AccessTools.Field(typeof(Character), "m_nview");
    private static readonly FieldInfo? AttackPlayer = AccessTools.Field(typeof(Attack), "m_character");
    private static readonly FieldInfo? AttackWeapon = AccessTools.Field(typeof(Attack), "m_weapon");
    private static readonly FieldInfo? HitCollider = AccessTools.Field(typeof(HitData), "m_hitCollider");
    private static readonly MethodInfo? WeakSpot = AccessTools.Method(typeof(Character), "FindWeakSpotIndex");
    private static readonly MethodInfo? NativeDamage = AccessTools.Method(typeof(Character), "RPC_Damage");
    /// <summary>
    /// PendingHits lives on the attacker and is keyed by token. Resolved lives on the target owner
    /// and maps "attacker ZDO uid:token" to the time at which the key expires.
    /// </summary>
    private static readonly Dictionary<long, Pending> PendingHits = new();
    private static readonly Dictionary<string, float> Resolved = new();
    /// <summary>
    /// Scratch lists collect keys to remove, because a dictionary cannot be changed while it is
    /// being enumerated.
    /// </summary>
    private static readonly List<long> ExpiredTokens = new();
    private static readonly List<string> StaleReplays = new();
    /// <summary>
    /// Pre-incremented, so the first token is 1. A token of 0 always means "not routed".
    /// </summary>
    private static long nextToken;
    /// <summary>
    /// Each thread tracks the attack it is currently processing. depth counts nested Enter calls so
    /// that only the outermost call captures the player and weapon.
    /// </summary>
    [ThreadStatic]
    private static int depth;
    [ThreadStatic]
    private static Player? player;
    [ThreadStatic]
    private static ItemDrop.ItemData? weapon;
    [ThreadStatic]
    private static Attack? markedAttack;
    [ThreadStatic]
    private static bool markedSecondary, secondary;
    /// <summary>
    /// Records the targets already tokened in this attack, so each target gets at most one routed
    /// hit per attack.
    /// </summary>
    [ThreadStatic]
    private static HashSet<Character>? targets;
    /// <summary>
    /// The damage resolution in progress on the owner's side. Resolve saves and restores it to
    /// support nesting.
    /// </summary>
    [ThreadStatic]
    private static Context? context;
    private static ZNetView? View(Character? c) => c == null ? null : CharacterView?.GetValue(c) as ZNetView;

    /// <summary>Marks the local player's current attack and whether it is a secondary attack.</summary>
    internal static void MarkAttack(Player? p, Attack? attack, bool isSecondary)
    {
        // Only the local player's attack is recorded, and by reference. Enter treats the attack as
        // secondary only when it is this same Attack object.
        if (p != null && p == Player.m_localPlayer)
        {
            markedAttack = attack;
            markedSecondary = isSecondary;
        }
    }

    internal static void Enter(Attack attack)
    {
        // A nested Enter only raises depth and keeps the outer attack's state.
        if (++depth != 1) return;
        player = AttackPlayer?.GetValue(attack) as Player;
        weapon = AttackWeapon?.GetValue(attack) as ItemDrop.ItemData;
        secondary = ReferenceEquals(markedAttack, attack) && markedSecondary;
        targets?.Clear();
    }
    /// <summary>
    /// Clamps depth at zero, so an unmatched Exit cannot push later attacks off depth 1.
    /// </summary>
    internal static void Exit() { if (--depth <= 0) { depth = 0; player = null; weapon = null; targets?.Clear(); } }

    /// <summary>
    /// Returns 0 for any hit that should take the normal path. A hit qualifies for an awakened axe,
    /// for a feast (an axe with the berserker helmet equipped and wrath stage 1 or higher, where
    /// the axe does not need to be awakened), or for a primary attack with awakened bone crushers.
    /// </summary>
    internal static long CreateToken(Character target, HitData hit)
    {
        if (depth != 1 || player == null || player != Player.m_localPlayer || player.IsDead() || weapon == null || player.GetCurrentWeapon() != weapon
            || target == null || target.IsPlayer() || target.IsDead() || hit == null || hit.m_ranged || hit.GetAttacker() != player || hit.GetTotalDamage() <= 0f || !BaseAI.IsEnemy(player, target))
            return 0;
        Artifact item = AwakenedEquipment.Identify(weapon);
        bool axe = item == Artifact.BerserkerAxe, bone = item == Artifact.BoneCrushers && !secondary && AwakenedEquipment.IsAwakened(weapon);
        bool awakenedAxe = axe && AwakenedEquipment.IsAwakened(weapon);
        bool feast = axe && AwakenedEquipment.Has(player, Artifact.BerserkerHelmet) && Berserker.BerserkerRuntime.EffectiveWrathStage(player) >= 1;
        if (!awakenedAxe && !feast && !bone) return 0;
        ZNetView? view = View(target); if (view == null || !view.IsValid() || view.GetZDO() == null) return 0;
        // A second hit on the same target in the same attack gets no token.
        targets ??= new(); if (!targets.Add(target)) return 0;
        ItemDrop.ItemData? helmet = null;
        // Keeps the first equipped awakened helmet found. If none is found, Helmet stays null and
        // Update gives no feast heal.
        if (feast) foreach (ItemDrop.ItemData candidate in player.GetInventory().GetAllItems())
                if (candidate != null && candidate.m_equipped && AwakenedEquipment.IsAwakened(candidate) && AwakenedEquipment.Identify(candidate) == Artifact.BerserkerHelmet) { helmet = candidate; break; }
        long token = ++nextToken;
        // Owner is the target ZDO's owner at hit time, and only that peer's receipt is accepted
        // later.
        PendingHits[token] = new Pending { Player = player, Weapon = weapon, Owner = view.GetZDO().GetOwner(), Expires = Time.time + ReceiptLifetime, Axe = awakenedAxe, Feast = feast, Bone = bone, Helmet = helmet };
        return token;
    }

    /// <summary>
    /// Returns false when no token was made or packaging failed, and removes the token in the
    /// latter case. Once packaging succeeds it returns true even if dispatch throws. The pending
    /// entry is then left to expire.
    /// </summary>
    internal static bool TryRoute(Character target, HitData hit)
    {
        long token = CreateToken(target, hit); if (token == 0) return false;
        ZPackage pkg;
        try
        {
            // The weak spot index is computed from the hit collider and written into the hit
            // before serializing. The token is appended after the hit data, which is the order the
            // handler reads it back.
            if (WeakSpot != null && HitCollider != null)
                hit!.m_weakSpot = (short)WeakSpot.Invoke(target, new object[] { HitCollider.GetValue(hit) });
            pkg = new ZPackage(); hit!.Serialize(ref pkg); pkg.Write(token);
        }
        catch (Exception exception) { PendingHits.Remove(token); HaldorExpansionPlugin.Log?.LogWarning("[Awakened] Could not route direct hit: " + exception.Message); return false; }
        try { View(target)!.InvokeRPC(DamageRpc, pkg); }
        catch (Exception exception) { HaldorExpansionPlugin.Log?.LogWarning("[Awakened] Direct hit dispatch failed: " + exception.Message); }
        return true;
    }

    internal static void Register(Character? character, ZNetView? view)
    {
        // Every character gets the damage handler. Only the owner acts, and it rejects a hit whose
        // attacker ZDO is not owned by the sending peer, so a peer can only submit hits for its
        // own player.
        view!.Register<ZPackage>(DamageRpc, (sender, package) =>
        {
            try
            {
                if (!view.IsOwner() || package == null || NativeDamage == null) return;
                HitData hit = new(); hit.Deserialize(ref package);
                long token = package.ReadLong();
                Player? attackerPlayer = hit.GetAttacker() as Player; ZNetView? attacker = View(attackerPlayer);
                if (attacker == null || !attacker.IsValid() || attacker.GetZDO() == null || attacker.GetZDO().GetOwner() != sender) return;
                if (character!.IsPlayer() || character.IsDead() || !BaseAI.IsEnemy(attackerPlayer, character)) return;
                Resolve(character, attackerPlayer!, hit, token, () => NativeDamage.Invoke(character, new object[] { sender, hit }));
            }
            catch (Exception exception) { HaldorExpansionPlugin.Log?.LogWarning("[Awakened] Direct hit rejected: " + exception.Message); }
        });
        // Only players receive receipts, so non-player characters stop after the damage handler.
        if (character is not Player p || p == null) return;
        view.Register<ZPackage>(ReceiptRpc, (sender, package) =>
        {
            try
            {
                // The receipt is accepted only on the local player's own view. It needs a
                // matching, unexpired, not yet received entry from the recorded owner with a
                // finite positive loss. The result is stored for Update to act on.
                if (!view.IsOwner() || p != Player.m_localPlayer || package == null) return;
                long token = package.ReadLong(); float loss = package.ReadSingle(); bool killed = package.ReadBool();
                if (!PendingHits.TryGetValue(token, out Pending pending) || pending.Player != p || pending.Received || pending.Owner != sender
                    || pending.Expires < Time.time || float.IsNaN(loss) || float.IsInfinity(loss) || loss <= 0f) return;
                pending.Received = true; pending.Loss = loss; pending.Killed = killed;
            }
            catch (Exception exception) { HaldorExpansionPlugin.Log?.LogWarning("[Awakened] Receipt rejected: " + exception.Message); }
        });
    }

    /// <summary>
    /// Token 0 runs the native damage directly and sends no receipt. A routed hit needs a locally
    /// owned target and a valid attacker view.
    /// </summary>
    internal static void Resolve(Character target, Player attacker, HitData hit, long token, Action native)
    {
        if (token == 0) { native(); return; }
        ZNetView? owner = View(target), a = View(attacker);
        if (owner == null || !owner.IsOwner() || a == null || !a.IsValid()) return;
        // Replays are dropped by key. Example: token 7 from attacker uid X becomes "X:7", and a
        // second delivery within 60 seconds returns before any damage is applied.
        string key = a.GetZDO().m_uid + ":" + token; if (Resolved.ContainsKey(key)) return;
        StaleReplays.Clear();
        // Expired keys are purged before the new key is stored, so the dictionary only holds keys
        // from the last 60 seconds.
        foreach (KeyValuePair<string, float> old in Resolved) if (old.Value < Time.time) StaleReplays.Add(old.Key);
        foreach (string stale in StaleReplays) Resolved.Remove(stale);
        StaleReplays.Clear();
        Resolved[key] = Time.time + ReplayRetention;
        // Damage to the same target inside an outer resolution marks the outer context as nested,
        // so the outer one sends no receipt.
        Context? parent = context; if (parent != null && parent.Target == target) parent.NestedDamage = true;
        Context current = new() { Target = target, Hit = hit }; context = current;
        // The finally block restores the outer context even if the native damage throws. In that
        // case no receipt is sent.
        try { native(); }
        finally { context = parent; }
        // A receipt is sent only when the hit was observed, produced a positive loss and no nested
        // damage occurred.
        if (!current.Observed || current.NestedDamage || current.Loss <= 0f) return;
        ZPackage package = new(); package.Write(token); package.Write(current.Loss); package.Write(current.Killed);
        a.InvokeRPC(ReceiptRpc, package);
    }

    /// <summary>
    /// Returns a token object only for the first observation of this context's exact HitData on the
    /// same living non-player target. That object must be passed to Complete after the health
    /// change. A later damage to that target marks the context as nested.
    /// </summary>
    internal static object? Observe(Character target, HitData hit)
    {
        Context? current = context;
        if (current != null && current.Target == target && current.Observed) current.NestedDamage = true;
        if (current == null || current.Observed || current.Target != target || !ReferenceEquals(current.Hit, hit) || target.IsPlayer() || target.IsDead()) return null;
        current.Before = target.GetHealth();
        // Without a finite positive starting health, no loss can be measured.
        if (float.IsNaN(current.Before) || float.IsInfinity(current.Before) || current.Before <= 0f) return null;
        current.Observed = true;
        return current;
    }

    internal static void Complete(Character target, object? observation)
    {
        if (observation is not Context current || target == null) return;
        // Loss is the health before minus the non-negative health after, clamped to [0, Before].
        // Example: Before 120 and after -15 gives 120; after 90 gives 30.
        current.Loss = Mathf.Clamp(current.Before - Mathf.Max(0f, target.GetHealth()), 0f, current.Before);
        current.Killed = current.Loss > 0f && (target.IsDead() || target.GetHealth() <= 0f);
    }

    /// <summary>
    /// Runs only for the local player. An entry is dropped when the player died, the entry expired,
    /// it belongs to another player, or the held weapon changed. Unreceived entries wait for their
    /// receipt.
    /// </summary>
    internal static void Update(Player p)
    {
        if (p == null || p != Player.m_localPlayer) return;
        ExpiredTokens.Clear();
        foreach (KeyValuePair<long, Pending> kv in PendingHits)
        {
            Pending pending = kv.Value;
            if (pending.Player != p || p.IsDead() || pending.Expires < Time.time || p.GetCurrentWeapon() != pending.Weapon)
                { ExpiredTokens.Add(kv.Key); continue; }
            if (!pending.Received) continue;
            ExpiredTokens.Add(kv.Key);
            // The weapon's awakened state is checked again here, so an item that lost that state
            // by receipt time gives nothing.
            if (pending.Killed && pending.Axe && AwakenedEquipment.IsAwakened(pending.Weapon))
                Berserker.BerserkerRuntime.GrantAwakenedKillDebt(p);
            float heal = 0f;
            // Life steal is 3% of the reported loss; a loss of 200 heals 6.
            if (pending.Bone && AwakenedEquipment.IsAwakened(pending.Weapon)) heal += pending.Loss * AwakenedBalance.BoneCrushers.LifeSteal;
            // The feast heal needs a kill and the same helmet still equipped, in the inventory,
            // awakened, with wrath stage 1 or higher. It heals 10% of missing health; max 200 and
            // health 80 heals 12.
            if (pending.Killed && pending.Feast && pending.Helmet != null && pending.Helmet.m_equipped
                && p.GetInventory().GetAllItems().Contains(pending.Helmet) && AwakenedEquipment.IsAwakened(pending.Helmet)
                && Berserker.BerserkerRuntime.EffectiveWrathStage(p) >= 1)
                heal += Mathf.Max(0f, p.GetMaxHealth() - p.GetHealth()) * AwakenedBalance.BerserkerHelmet.MissingHealthOnKill;
            // The combined heal is capped at the current missing health.
            if (heal > 0f) p.Heal(Mathf.Min(heal, Mathf.Max(0f, p.GetMaxHealth() - p.GetHealth())), true);
        }
        // Every received or invalid entry is removed after the loop, so each token pays out at
        // most once.
        foreach (long token in ExpiredTokens) PendingHits.Remove(token);
    }

    /// <summary>
    /// Attacker-side record of one routed hit, holding which effects apply and the receipt's loss
    /// and kill result.
    /// </summary>
    private sealed class Pending { internal Player Player = null!; internal ItemDrop.ItemData Weapon = null!; internal ItemDrop.ItemData? Helmet; internal long Owner; internal float Expires; internal bool Axe, Feast, Bone, Received, Killed; internal float Loss; }
    /// <summary>
    /// Owner-side state for one resolution: health before the hit, the measured loss, and whether
    /// nested damage happened.
    /// </summary>
    private sealed class Context { internal Character Target = null!; internal HitData Hit = null!; internal float Before, Loss; internal bool Observed, Killed, NestedDamage; }
}
