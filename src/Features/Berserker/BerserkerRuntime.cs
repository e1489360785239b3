/*
 * Turns the local player's berserker axe swings into Wrath stages and Blood Debt. Harmony patches
 * wrap Attack.DoMeleeAttack and DoAreaAttack in BerserkerAttackScope, whose thread-static fields
 * remember which axe attack is running. Character.Damage then credits each enemy once per swing,
 * may hand a secondary swing's hit to the Reckoning network, and records debt. BerserkerRuntime
 * owns the shared BerserkerState and BerserkerDebtState, ticks both from Player.Update, and wipes
 * them whenever the local Player instance changes. BerserkerWrathStatus mirrors the stage as a
 * status effect applied through reflection on SEMan, and further patches scale attack speed and
 * stamina and block input during a Ragnarok lock.
 */
using HaldorExpansion.Compatibility;
using HaldorExpansion.Features.Awakened;
using HaldorExpansion.Features.StaminaCape;
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace HaldorExpansion.Features.Berserker
{
    /// <summary>
    /// Enter and Exit must come in pairs; the patches call Exit from a Finalizer, so it runs even
    /// when the attack throws. The depth counter makes only the outermost Enter capture state and
    /// only the matching outermost Exit clear it, so a nested attack call cannot end the outer
    /// scope early.
    /// </summary>
    internal static class BerserkerAttackScope
    {
        private static readonly FieldInfo AttackCharacterField =
            AccessTools.Field(typeof(Attack), "m_character");

        private static readonly FieldInfo AttackWeaponField =
            AccessTools.Field(typeof(Attack), "m_weapon");

        /// <summary>
        /// Thread-static, so a scope opened on one thread is not seen by damage processed on
        /// another thread.
        /// </summary>
        [ThreadStatic] private static int depth;
        [ThreadStatic] private static Attack activeAttack;
        [ThreadStatic] private static Player activePlayer;
        [ThreadStatic] private static ItemDrop.ItemData activeWeapon;
        /// <summary>
        /// Targets already credited during the current swing. HashSet.Add returning false is what
        /// makes repeat hits on one target within the same melee or area attack count once.
        /// </summary>
        [ThreadStatic] private static HashSet<Character> creditedTargets;
        [ThreadStatic] private static bool activeSecondary;
        [ThreadStatic] private static bool reckoningUsedThisAttack;
        /// <summary>
        /// Set by MarkSecondaryAttack when StartAttack begins a secondary swing. Enter compares
        /// them with the attack it receives to decide whether the swing is the heavy one.
        /// </summary>
        [ThreadStatic] private static Player markedSecondaryPlayer;
        [ThreadStatic] private static Attack markedSecondaryAttack;

        /// <summary>
        /// Marks only the local player's attack while the axe is held; anything else leaves the
        /// previous mark in place.
        /// </summary>
        internal static void MarkSecondaryAttack(Player player, Attack attack)
        {
            if (player == null || player != Player.m_localPlayer || attack == null || !BerserkerEquipment.Equipped(player))
            {
                return;
            }

            markedSecondaryPlayer = player;
            markedSecondaryAttack = attack;
        }

        internal static void Enter(Attack attack)
        {
            // AwakenedCombat is entered on every call, before the depth check, so it sees nested
            // calls too; Exit mirrors this.
            AwakenedCombat.Enter(attack);
            depth++;
            if (depth != 1)
            {
                return;
            }

            // State is cleared on every outermost Enter, even when the attack then fails to
            // qualify, so a previous swing's player, weapon or targets never survive into this
            // one.
            ClearActive();
            if (attack == null || AttackCharacterField == null || AttackWeaponField == null)
            {
                return;
            }

            Player player = AttackCharacterField.GetValue(attack) as Player;
            ItemDrop.ItemData weapon = AttackWeaponField.GetValue(attack) as ItemDrop.ItemData;
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            if (!BerserkerEquipment.IsAxe(weapon))
            {
                return;
            }

            activeAttack = attack;
            activePlayer = player;
            activeWeapon = weapon;
            creditedTargets = new HashSet<Character>();
            reckoningUsedThisAttack = false;
            // True only when the same player and the very same Attack object were marked. A marked
            // heavy swing that was replaced by a different attack is treated as a primary swing.
            activeSecondary = markedSecondaryPlayer == player && markedSecondaryAttack == attack;
        }

        internal static void Exit()
        {
            AwakenedCombat.Exit();
            // An unbalanced Exit with depth already 0 resets depth and state instead of letting
            // the counter go negative.
            if (depth <= 0)
            {
                depth = 0;
                ClearActive();
                return;
            }

            depth--;
            if (depth != 0)
            {
                return;
            }

            Attack completed = activeAttack;
            ClearActive();
            // The secondary mark is dropped only when it belongs to the attack that just finished.
            // A mark set for a newer attack survives for that attack's own Enter.
            if (markedSecondaryAttack == completed)
            {
                markedSecondaryAttack = null;
                markedSecondaryPlayer = null;
            }
        }

        /// <summary>
        /// Returns true the first time a valid enemy is hit during the active axe swing and adds
        /// one hit of Wrath credit. Another hit on the same target in the same swing returns false.
        /// Outside an axe scope activePlayer is null, so ValidEnemyHit rejects the hit.
        /// </summary>
        internal static bool TryCredit(Character target, HitData hit)
        {
            Player player = activePlayer;
            ItemDrop.ItemData weapon = activeWeapon;

            if (!ValidEnemyHit(player, weapon, target, hit))
            {
                return false;
            }

            if (creditedTargets != null && !creditedTargets.Add(target))
            {
                return false;
            }

            BerserkerRuntime.NotifyAxeHit(player, 1f);
            return true;
        }

        /// <summary>
        /// Debt is recorded only for a hit that TryCredit accepted. The last argument is false once
        /// Reckoning has fired in this swing. The triggering hit and any later hits therefore still
        /// refresh the outgoing-activity clock but add no debt.
        /// </summary>
        internal static void FinishDebtCredit(bool credited)
        {
            if (!credited)
            {
                return;
            }

            Player player = activePlayer;
            if (player == null)
            {
                return;
            }

            BerserkerRuntime.NotifyAxeDebtHit(player, activeSecondary, !reckoningUsedThisAttack);
        }

        /// <summary>
        /// Tried only on secondary swings and at most once per swing. The flag is set only when the
        /// network reports success, so a failed attempt lets a later target in the same swing try
        /// again.
        /// </summary>
        internal static bool TryInterceptReckoning(Character target, HitData hit)
        {
            if (!activeSecondary || reckoningUsedThisAttack)
            {
                return false;
            }

            Player player = activePlayer;
            ItemDrop.ItemData weapon = activeWeapon;

            if (!ValidEnemyHit(player, weapon, target, hit))
            {
                return false;
            }

            bool used = BerserkerReckoningNetwork.TryIntercept(player, target, hit);
            if (used)
            {
                reckoningUsedThisAttack = true;
            }

            return used;
        }

        /// <summary>
        /// A hit qualifies only when the living local player holds the axe and strikes a living
        /// non-player that BaseAI treats as an enemy, with positive total damage. Zero-damage hits
        /// never build Wrath or debt.
        /// </summary>
        private static bool ValidEnemyHit(Player player, ItemDrop.ItemData weapon, Character target, HitData hit)
        {
            if (player == null || weapon == null || target == null || hit == null)
            {
                return false;
            }

            if (player != Player.m_localPlayer || player.IsDead())
            {
                return false;
            }

            if (!BerserkerEquipment.IsAxe(weapon))
            {
                return false;
            }

            if (target.IsPlayer() || target.IsDead())
            {
                return false;
            }

            if (!BaseAI.IsEnemy(player, target))
            {
                return false;
            }

            return hit.GetTotalDamage() > 0f;
        }

        private static void ClearActive()
        {
            activeAttack = null;
            activePlayer = null;
            activeWeapon = null;
            creditedTargets = null;
            activeSecondary = false;
            reckoningUsedThisAttack = false;
        }
    }

    /// <summary>
    /// All Wrath and debt state belongs to a single local player. Every entry point checks for the
    /// local player, and each one calls EnsureOwner so that a new Player instance starts from zero.
    /// </summary>
    internal static class BerserkerRuntime
    {
        /// <summary>
        /// Reckoning needs at least this raw Wrath stage; see TryGetReckoningPayload.
        /// </summary>
        internal const int ReckoningMinimumWrathStage = 2;

        /// <summary>
        /// Single shared instances, bound to whichever Player EnsureOwner saw last.
        /// </summary>
        internal static readonly BerserkerState State = new BerserkerState();
        internal static readonly BerserkerDebtState Debt = new BerserkerDebtState();

        private static Player owner;
        /// <summary>
        /// -1 means no stage has been pushed to the status and effects yet, which forces the next
        /// SyncStatus to apply.
        /// </summary>
        private static int lastSyncedStage = -1;

        /// <summary>
        /// The stored stage counts only while the living local player holds the axe; otherwise it
        /// reads as 0. Bonuses therefore vanish on a weapon switch without resetting State.
        /// </summary>
        internal static int EffectiveWrathStage(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead())
            {
                return 0;
            }

            if (!BerserkerEquipment.Equipped(player))
            {
                return 0;
            }

            return Mathf.Clamp(State.WrathStage, 0, BerserkerState.MaxWrathStage);
        }

        /// <summary>
        /// Combines the stage's speed bonus with the exhaustion penalty. For example, a 0.2 bonus
        /// with a 0.3 penalty gives 1 + 0.2 − 0.3 = 0.9. The 0.1 floor keeps the animation from
        /// stopping or reversing when penalties exceed the bonus.
        /// </summary>
        internal static float WrathAttackSpeedMultiplier(Player player)
        {
            float bonus = BerserkerConfiguration.WrathAttackSpeedBonusFraction(EffectiveWrathStage(player));
            float penalty = BerserkerRagnarokExhaustion.IsActive(player)
                ? BerserkerConfiguration.RagnarokExhaustionAttackPenaltyFraction
                : 0f;
            return Mathf.Max(0.1f, 1f + bonus - penalty);
        }

        /// <summary>
        /// Example: a 0.25 reduction fraction gives a multiplier of 0.75. With no axe or stage 0
        /// the fraction comes from stage 0.
        /// </summary>
        internal static float WrathStaminaMultiplier(Player player)
        {
            return 1f - BerserkerConfiguration.WrathStaminaReductionFraction(EffectiveWrathStage(player));
        }

        /// <summary>
        /// Per-frame tick for the local player. Death wipes everything. While Ragnarok locks input,
        /// nothing here ticks. Because both decays measure from stored timestamps, the first tick
        /// after the lock catches up on the whole locked period.
        /// </summary>
        internal static void Update(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            EnsureOwner(player);
            if (player.IsDead())
            {
                Reset(player);
                return;
            }

            BerserkerRagnarokRuntime.Update(player);
            if (BerserkerRagnarokRuntime.IsInputLocked(player))
            {
                return;
            }

            // Resyncs only when decay actually changed the stage, so the status effect is touched
            // only on stage transitions.
            int previousWrath = State.WrathStage;
            State.Tick(Time.time, BerserkerConfiguration.DecayIntervalValue);
            if (State.WrathStage != previousWrath)
            {
                SyncStatus(player);
            }

            Debt.Tick(
                Time.time,
                BerserkerConfiguration.DebtDecayRateValue,
                BerserkerConfiguration.DebtIncomingGraceValue,
                BerserkerConfiguration.DebtOutgoingGraceValue);
        }

        internal static void NotifyAxeHit(Player player, float credit)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead())
            {
                return;
            }

            EnsureOwner(player);
            int previousWrath = State.WrathStage;
            State.RegisterHit(
                Time.time,
                credit,
                BerserkerConfiguration.HitsPerStageValue,
                BerserkerConfiguration.DecayIntervalValue);

            if (State.WrathStage != previousWrath)
            {
                SyncStatus(player);
            }
        }

        /// <summary>
        /// Picks the primary or secondary debt gain from configuration and scales it by the cloak
        /// multiplier. With grantsDebt false the gain stays 0, but RegisterAxeHit still refreshes
        /// the outgoing timestamp, which delays decay.
        /// </summary>
        internal static void NotifyAxeDebtHit(Player player, bool secondary, bool grantsDebt)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead())
            {
                return;
            }

            EnsureOwner(player);
            float debtGain = 0f;
            if (grantsDebt)
            {
                debtGain = secondary
                    ? BerserkerConfiguration.SecondaryDebtGainValue
                    : BerserkerConfiguration.PrimaryDebtGainValue;
                debtGain *= BerserkerCloakRuntime.DebtMultiplier(player);
            }

            Debt.RegisterAxeHit(Time.time, debtGain);
        }

        /// <summary>
        /// Flat 30 debt per awakened kill, without the cloak multiplier.
        /// </summary>
        internal static void GrantAwakenedKillDebt(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead())
            {
                return;
            }

            EnsureOwner(player);
            Debt.RegisterAxeHit(Time.time, 30f);
        }

        /// <summary>
        /// Debt follows the fraction of max health actually lost. For example, losing 50 of 200 HP
        /// at 40 debt per full bar, with a multiplier of 1, adds 0.25 × 40 = 10. A non-positive max
        /// health adds nothing.
        /// </summary>
        internal static void NotifyEnemyDamage(Player player, float actualHpLost)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead())
            {
                return;
            }

            EnsureOwner(player);
            float maxHealth = Mathf.Max(0f, player.GetMaxHealth());
            if (maxHealth <= 0f)
            {
                return;
            }

            Debt.AddEnemyDamage(
                Time.time,
                actualHpLost,
                maxHealth,
                BerserkerConfiguration.DebtPerFullHealthBarValue
                    * BerserkerCloakRuntime.DebtMultiplier(player));
        }

        /// <summary>
        /// Succeeds only at raw Wrath stage 2 or higher, with the axe equipped and at least the
        /// minimum debt; the 0.0001 allows for rounding. Example: 120 debt at a 0.5 spend fraction
        /// gives debt 60 and BonusDamage(60). Nothing is spent here; CommitReckoning does that.
        /// </summary>
        internal static bool TryGetReckoningPayload(Player player, out double debt, out float bonus)
        {
            debt = 0.0;
            bonus = 0f;

            if (player == null || player != Player.m_localPlayer || player.IsDead())
            {
                return false;
            }

            EnsureOwner(player);
            if (State.WrathStage < ReckoningMinimumWrathStage || !BerserkerEquipment.Equipped(player))
            {
                return false;
            }

            double available = Debt.Amount;
            if (available + 0.0001 < BerserkerConfiguration.ReckoningMinimumDebtValue)
            {
                return false;
            }

            debt = available * BerserkerConfiguration.ReckoningSpendFraction;
            if (debt <= 0.0)
            {
                return false;
            }

            bonus = BerserkerReckoningMath.BonusDamage(debt);
            return bonus > 0f;
        }

        /// <summary>
        /// Credits five stages' worth of hits at once. RegisterHit's loop climbs until
        /// MaxWrathStage, so from 0 this reaches stage 5.
        /// </summary>
        internal static void GrantTestWrathV(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead())
            {
                return;
            }

            EnsureOwner(player);
            State.RegisterHit(
                Time.time,
                BerserkerConfiguration.HitsPerStageValue * 5f,
                BerserkerConfiguration.HitsPerStageValue,
                BerserkerConfiguration.DecayIntervalValue);
            SyncStatus(player);
        }

        /// <summary>
        /// NaN, infinite and non-positive amounts are rejected before the amount is narrowed to
        /// float.
        /// </summary>
        internal static void GrantTestDebt(Player player, double points)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead())
            {
                return;
            }

            if (double.IsNaN(points) || double.IsInfinity(points) || points <= 0.0)
            {
                return;
            }

            EnsureOwner(player);
            Debt.RegisterAxeHit(Time.time, (float)points);
        }

        /// <summary>
        /// With the cloak equipped, Wrath is kept; otherwise Wrath resets to 0 and the status is
        /// synced.
        /// </summary>
        internal static void ConsumeWrathForRagnarok(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead())
            {
                return;
            }

            EnsureOwner(player);
            if (AwakenedEquipment.Has(player, Artifact.BerserkerCloak))
            {
                return;
            }

            State.Reset();
            SyncStatus(player);
        }

        /// <summary>
        /// Spend clamps to the available debt, so asking for more than remains leaves 0. No death
        /// check is made, so a committed Reckoning is still paid if the player died in between.
        /// </summary>
        internal static void CommitReckoning(Player player, double spentDebt)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            Debt.Spend(spentDebt);
        }

        /// <summary>
        /// The heal is capped at missing health. With 80 max and 70 current, a lifesteal of 25
        /// heals 10. Returns the amount actually healed: 0 for invalid damage, at full health, or
        /// for a dead or non-local player.
        /// </summary>
        internal static float ApplyReckoningHeal(Player player, float finalDamage)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead())
            {
                return 0f;
            }

            if (float.IsNaN(finalDamage) || float.IsInfinity(finalDamage) || finalDamage <= 0f)
            {
                return 0f;
            }

            float maxHealth = Mathf.Max(0f, player.GetMaxHealth());
            float currentHealth = Mathf.Max(0f, player.GetHealth());
            float heal = BerserkerReckoningMath.HealAmount(finalDamage, BerserkerConfiguration.ReckoningLifeStealFraction);
            heal = Mathf.Min(heal, Mathf.Max(0f, maxHealth - currentHealth));
            if (heal <= 0f)
            {
                return 0f;
            }

            player.Heal(heal, true);
            return heal;
        }

        /// <summary>
        /// Forcing lastSyncedStage to -1 makes the stage-0 push happen even if 0 was already
        /// recorded. Setting it to 0 afterwards lets SyncStatus's change check continue from there.
        /// A non-local player is wiped without any UI sync.
        /// </summary>
        internal static void Reset(Player player)
        {
            BerserkerRagnarokRuntime.Reset(player);
            State.Reset();
            Debt.Reset();
            if (player == Player.m_localPlayer)
            {
                lastSyncedStage = -1;
                BerserkerWrathStatus.Sync(player, 0);
                BerserkerWrathEffects.Sync(player, 0);
                lastSyncedStage = 0;
            }
        }

        /// <summary>
        /// Detects a new local Player instance by reference and starts it from zero: Ragnarok,
        /// Wrath and Debt are reset and stage 0 is pushed.
        /// </summary>
        private static void EnsureOwner(Player player)
        {
            if (owner == player)
            {
                return;
            }

            owner = player;
            BerserkerRagnarokRuntime.Reset(player);
            State.Reset();
            Debt.Reset();
            lastSyncedStage = -1;
            SyncStatus(player);
        }

        /// <summary>
        /// Pushes the stage only when it differs from the one last pushed, so repeated calls at the
        /// same stage cost nothing.
        /// </summary>
        private static void SyncStatus(Player player)
        {
            int stage = State.WrathStage;
            if (stage == lastSyncedStage)
            {
                return;
            }

            BerserkerWrathStatus.Sync(player, stage);
            BerserkerWrathEffects.Sync(player, stage);
            lastSyncedStage = stage;
        }
    }

    /// <summary>
    /// Keeps at most one wrath status effect on the local player, with name and tooltip keys for
    /// the current stage. SEMan's add and remove methods are found and called by reflection, so
    /// whichever overload shapes exist at runtime can be used.
    /// </summary>
    internal static class BerserkerWrathStatus
    {
        private static SE_Stats prototype;
        private static StatusEffect active;
        private static int activeStage;
        /// <summary>
        /// The ObjectDB instance the cached prototype belongs to; a different instance drops the
        /// prototype and the active-effect bookkeeping.
        /// </summary>
        private static ObjectDB registeredDb;

        /// <summary>
        /// Reuses an ObjectDB entry with the wrath name when one exists; the cast gives null if
        /// that entry is not an SE_Stats. Otherwise it creates an SE_Stats, configures it for stage
        /// 1, gives it the axe icon when available, and adds it.
        /// </summary>
        internal static void EnsureRegistered()
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_StatusEffects == null)
            {
                return;
            }

            if (registeredDb != ObjectDB.instance)
            {
                registeredDb = ObjectDB.instance;
                prototype = null;
                active = null;
                activeStage = 0;
            }

            foreach (StatusEffect existing in ObjectDB.instance.m_StatusEffects)
            {
                if (existing != null && existing.name == "valrator_he_berserker_wrath")
                {
                    prototype = existing as SE_Stats;
                    return;
                }
            }

            SE_Stats status = ScriptableObject.CreateInstance<SE_Stats>();
            status.name = "valrator_he_berserker_wrath";
            Configure(status, 1);
            Sprite icon = GetAxeIcon();
            if (icon != null)
            {
                ReflectionAccess.SetFieldIfExists(status, "m_icon", icon);
            }

            ObjectDB.instance.m_StatusEffects.Add(status);
            prototype = status;
        }

        internal static void Sync(Player player, int stage)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            // The stage is clamped to 0..5. Work is skipped when that stage is already shown:
            // stage 0 with nothing active, or the same positive stage with an active effect.
            stage = Mathf.Clamp(stage, 0, BerserkerState.MaxWrathStage);
            if (stage == activeStage && ((stage == 0 && active == null) || (stage > 0 && active != null)))
            {
                return;
            }

            EnsureRegistered();
            if (prototype == null)
            {
                return;
            }

            // The old effect is removed before the new stage is applied, so stages never stack.
            // activeStage stays 0 if adding then fails.
            RemoveCurrent(player);
            activeStage = 0;
            if (stage <= 0)
            {
                return;
            }

            // The prototype is configured before the add so whatever SEMan applies carries this
            // stage's keys. The returned instance is configured again so the effect actually on
            // the player has them, whether or not it is the prototype itself.
            Configure(prototype, stage);
            StatusEffect applied = Add(player, prototype);
            if (applied == null)
            {
                return;
            }

            active = applied;
            activeStage = stage;
            Configure(active, stage);
        }

        private static void Configure(StatusEffect effect, int stage)
        {
            if (effect == null)
            {
                return;
            }

            // Clamped to 1..MaxWrathStage, so the keys run from _1 to _5 even when stage 0 is
            // passed.
            stage = Mathf.Clamp(stage, 1, BerserkerState.MaxWrathStage);
            ReflectionAccess.SetFieldIfExists(
                effect,
                "m_name",
                "$se_valrator_he_berserker_wrath_" + stage);
            ReflectionAccess.SetFieldIfExists(
                effect,
                "m_tooltip",
                "$se_valrator_he_berserker_wrath_" + stage + "_desc");
            ReflectionAccess.SetFieldIfExists(effect, "m_ttl", 0f);
        }

        /// <summary>
        /// Uses the first icon of the cached axe item; null until EnsureReady has cached an
        /// ItemDrop that has icons.
        /// </summary>
        private static Sprite GetAxeIcon()
        {
            Sprite[] icons = BerserkerItemRegistration.ItemDrop?.m_itemData?.m_shared?.m_icons;
            if (icons == null || icons.Length == 0)
            {
                return null;
            }

            return icons[0];
        }

        /// <summary>
        /// Makes two passes over SEMan.AddStatusEffect overloads: first those taking a
        /// StatusEffect, then those taking an int, which receive StableHash of the name. The first
        /// call that returns an effect wins, or one after which FindActive locates it. Invocation
        /// and argument errors move on to the next overload; if all fail, a warning is logged and
        /// null returned.
        /// </summary>
        private static StatusEffect Add(Player player, StatusEffect effect)
        {
            object seman = GetSEMan(player);
            if (seman == null || effect == null)
            {
                return null;
            }

            MethodInfo[] methods = typeof(SEMan).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (MethodInfo method in methods)
                {
                    if (method.Name != "AddStatusEffect")
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 0)
                    {
                        continue;
                    }

                    bool preferEffect = typeof(StatusEffect).IsAssignableFrom(parameters[0].ParameterType);
                    if ((pass == 0) != preferEffect)
                    {
                        continue;
                    }

                    object first;
                    if (preferEffect)
                    {
                        first = effect;
                    }
                    else if (parameters[0].ParameterType == typeof(int))
                    {
                        first = StableHash(effect.name);
                    }
                    else
                    {
                        continue;
                    }

                    try
                    {
                        // Casting to object compares the reference itself rather than going
                        // through Unity's overloaded equality.
                        StatusEffect added = method.Invoke(seman, BuildArgs(parameters, first)) as StatusEffect;
                        if ((object)added != null)
                        {
                            return added;
                        }

                        StatusEffect found = FindActive(seman, effect.name);
                        if (found != null)
                        {
                            return found;
                        }
                    }
                    catch (TargetInvocationException)
                    {
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }

            HaldorExpansionPlugin.Log?.LogWarning(
                "[Berserker] Could not apply Wrath status effect with the current SEMan API.");
            return null;
        }

        /// <summary>
        /// Tries each RemoveStatusEffect overload that takes either the name hash or a StatusEffect
        /// (the active one, else the prototype) and stops at the first that does not throw.
        /// Bookkeeping is cleared even if every overload failed.
        /// </summary>
        private static void RemoveCurrent(Player player)
        {
            if (active == null && activeStage == 0)
            {
                return;
            }

            object seman = GetSEMan(player);
            if (seman != null)
            {
                MethodInfo[] methods = typeof(SEMan).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (MethodInfo method in methods)
                {
                    if (method.Name != "RemoveStatusEffect")
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 0)
                    {
                        continue;
                    }

                    object first;
                    if (parameters[0].ParameterType == typeof(int))
                    {
                        first = StableHash("valrator_he_berserker_wrath");
                    }
                    else if (typeof(StatusEffect).IsAssignableFrom(parameters[0].ParameterType))
                    {
                        first = active ?? prototype;
                    }
                    else
                    {
                        continue;
                    }

                    try
                    {
                        method.Invoke(seman, BuildArgs(parameters, first));
                    }
                    catch (TargetInvocationException)
                    {
                        continue;
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }

                    break;
                }
            }

            active = null;
            activeStage = 0;
        }

        /// <summary>
        /// Prefers the m_seman field declared on Character or Player, falls back to a GetSEMan
        /// method, and returns null when neither exists.
        /// </summary>
        private static object GetSEMan(Player player)
        {
            FieldInfo seManField = AccessTools.Field(typeof(Character), "m_seman") ??
                                   AccessTools.Field(typeof(Player), "m_seman");
            if (seManField != null)
            {
                return seManField.GetValue(player);
            }

            MethodInfo seManMethod = AccessTools.Method(typeof(Character), "GetSEMan") ??
                                     AccessTools.Method(typeof(Player), "GetSEMan");
            return seManMethod == null ? null : seManMethod.Invoke(player, null);
        }

        /// <summary>
        /// Scans every SEMan field that holds an IEnumerable&lt;StatusEffect&gt; and returns the
        /// first effect whose object name starts with the given name. Prefix matching also accepts
        /// instance names that carry a suffix, such as Unity's "(Clone)".
        /// </summary>
        private static StatusEffect FindActive(object seman, string objectName)
        {
            if (seman == null)
            {
                return null;
            }

            foreach (FieldInfo field in typeof(SEMan).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!(field.GetValue(seman) is IEnumerable<StatusEffect> values))
                {
                    continue;
                }

                foreach (StatusEffect effect in values)
                {
                    if (effect != null && effect.name != null &&
                        effect.name.StartsWith(objectName, StringComparison.Ordinal))
                    {
                        return effect;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Parameters after the first get their declared default, else false, 0, 0f, a default
        /// struct, or null, so any overload signature can be called.
        /// </summary>
        private static object[] BuildArgs(ParameterInfo[] parameters, object first)
        {
            object[] args = new object[parameters.Length];
            args[0] = first;
            for (int i = 1; i < parameters.Length; i++)
            {
                ParameterInfo parameter = parameters[i];
                if (parameter.HasDefaultValue)
                {
                    args[i] = parameter.DefaultValue;
                }
                else if (parameter.ParameterType == typeof(bool))
                {
                    args[i] = false;
                }
                else if (parameter.ParameterType == typeof(int))
                {
                    args[i] = 0;
                }
                else if (parameter.ParameterType == typeof(float))
                {
                    args[i] = 0f;
                }
                else if (parameter.ParameterType.IsValueType)
                {
                    args[i] = Activator.CreateInstance(parameter.ParameterType);
                }
                else
                {
                    args[i] = null;
                }
            }

            return args;
        }

        /// <summary>
        /// Hashes even-indexed characters into hash1 and odd-indexed ones into hash2, stopping at
        /// the end or at a '\0'. For "ab", hash1 = 5381 × 33 ^ 'a' = 177604 and hash2 = 5381 × 33 ^
        /// 'b' = 177607 before the final multiply-add, which overflows and wraps.
        /// </summary>
        private static int StableHash(string text)
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < text.Length && text[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ text[i];
                if (i == text.Length - 1 || text[i + 1] == '\0')
                {
                    break;
                }

                hash2 = ((hash2 << 5) + hash2) ^ text[i + 1];
            }

            return hash1 + hash2 * 1566083941;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "Awake")]
    internal static class BerserkerReckoningNetworkPatch
    {
        private static void Postfix(Character __instance)
        {
            BerserkerReckoningNetwork.Register(__instance);
        }
    }

    /// <summary>
    /// Runs the per-frame Berserker runtime, awakened combat and wrath effects after each
    /// Player.Update.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
    internal static class BerserkerPlayerUpdatePatch
    {
        private static void Postfix(Player __instance)
        {
            BerserkerRuntime.Update(__instance);
            AwakenedCombat.Update(__instance);
            BerserkerWrathEffects.UpdatePlayer(__instance);
        }
    }

    /// <summary>
    /// Sets the animation speed every frame: the Wrath multiplier while attacking and 1 otherwise,
    /// so speed returns to normal between swings.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
    internal static class BerserkerWrathAttackSpeedPatch
    {
        private static readonly FieldInfo AnimatorField = AccessTools.Field(typeof(Character), "m_animator");

        private static void Postfix(Player __instance)
        {
            Animator animator = AnimatorField?.GetValue(__instance) as Animator;
            if (__instance != Player.m_localPlayer || animator == null)
            {
                return;
            }

            Combat.AttackAnimationSpeedRuntime.Apply(animator,
                __instance.InAttack() ? BerserkerRuntime.WrathAttackSpeedMultiplier(__instance) : 1f);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Humanoid), "StartAttack", new Type[] { typeof(Character), typeof(bool) })]
    internal static class BerserkerSecondaryAttackIntentPatch
    {
        private static readonly FieldInfo CurrentAttackField =
            AccessTools.Field(typeof(Humanoid), "m_currentAttack");

        // __1 is StartAttack's second argument, the secondary-attack flag. A false __result means
        // no attack started, so nothing is marked.
        private static void Postfix(Humanoid __instance, bool __1, bool __result)
        {
            if (!__result || CurrentAttackField == null)
            {
                return;
            }

            AwakenedCombat.MarkAttack(
                __instance as Player,
                CurrentAttackField.GetValue(__instance) as Attack,
                __1);

            if (!__1)
            {
                return;
            }

            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer || !BerserkerEquipment.Equipped(player))
            {
                return;
            }

            Attack attack = CurrentAttackField.GetValue(__instance) as Attack;
            if (attack == null)
            {
                return;
            }

            BerserkerAttackScope.MarkSecondaryAttack(player, attack);
            // The Reckoning swing effect is broadcast at swing start whenever a payload would be
            // available; no debt is spent yet.
            if (BerserkerRuntime.TryGetReckoningPayload(player, out double debt, out _))
            {
                BerserkerEffects.BroadcastReckoningSwing(player, debt);
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class BerserkerMeleeAttackScopePatch
    {
        /// <summary>
        /// Paired with the Finalizer, which closes the scope even if DoMeleeAttack throws and
        /// returns the exception unchanged so it still propagates.
        /// </summary>
        private static void Prefix(Attack __instance)
        {
            BerserkerAttackScope.Enter(__instance);
        }

        private static Exception Finalizer(Exception __exception)
        {
            BerserkerAttackScope.Exit();
            return __exception;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Attack), "DoAreaAttack")]
    internal static class BerserkerAreaAttackScopePatch
    {
        /// <summary>
        /// Same Enter/Exit pairing as the melee patch, so area hits are credited once per target
        /// per swing as well.
        /// </summary>
        private static void Prefix(Attack __instance)
        {
            BerserkerAttackScope.Enter(__instance);
        }

        private static Exception Finalizer(Exception __exception)
        {
            BerserkerAttackScope.Exit();
            return __exception;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "Damage")]
    internal static class BerserkerAxeHitPatch
    {
        /// <summary>
        /// Order matters: Wrath is credited first, then Reckoning is tried, then debt is recorded
        /// knowing whether Reckoning fired. Returning false skips Character.Damage when Reckoning
        /// intercepted the hit or AwakenedCombat rerouted it. Short-circuiting means TryRoute is
        /// not called once Reckoning has taken the hit.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
        {
            bool creditedDebt = BerserkerAttackScope.TryCredit(__instance, hit);
            bool interceptedReckoning = BerserkerAttackScope.TryInterceptReckoning(__instance, hit);
            BerserkerAttackScope.FinishDebtCredit(creditedDebt);
            return !interceptedReckoning
                && !AwakenedCombat.TryRoute(__instance, hit);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Hud), "Update")]
    internal static class BerserkerDebtHudPatch
    {
        private static void Postfix(Hud __instance)
        {
            BerserkerDebtHudView.Update(__instance, Player.m_localPlayer);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
    internal static class BerserkerWrathStaminaPatch
    {
        /// <summary>
        /// Priority 0 runs this prefix after higher-priority prefixes, so it scales the amount they
        /// leave. Forced spends and non-positive amounts pass through unchanged. Example: a 0.8
        /// multiplier turns a 14 stamina swing into 11.2.
        /// </summary>
        [HarmonyLib.HarmonyPriority(0)]
        private static void Prefix(Player __instance, ref float __0)
        {
            if (__0 <= 0f || StaminaCapeRuntime.IsForcedStaminaSpend)
            {
                return;
            }

            __0 = __0 * BerserkerRuntime.WrathStaminaMultiplier(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class BerserkerRagnarokCastInputLockPatch
    {
        private static void Prefix(
            Player __instance,
            ref Vector3 movedir,
            ref bool attack,
            ref bool secondaryAttack,
            ref bool block,
            ref bool blockHold,
            ref bool jump,
            ref bool crouch)
        {
            // During a Ragnarok lock, every movement and action input of the local player is
            // zeroed before SetControls uses it.
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }

            if (!BerserkerRagnarokRuntime.IsInputLocked(__instance))
            {
                return;
            }

            movedir = Vector3.zero;
            attack = false;
            secondaryAttack = false;
            block = false;
            blockHold = false;
            jump = false;
            crouch = false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class BerserkerRagnarokAttackBlockDuringCastPatch
    {
        /// <summary>
        /// During a Ragnarok lock, StartAttack is skipped and reports failure, and any pending
        /// attack and block state is cleared; outside a lock the original runs.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            if (!(__instance is Player player) || player != Player.m_localPlayer)
            {
                return true;
            }

            if (!BerserkerRagnarokRuntime.IsInputLocked(player))
            {
                return true;
            }

            BerserkerRagnarokRuntime.ClearHumanoidAttackState(player);
            BerserkerRagnarokRuntime.ClearHumanoidBlockState(player);
            __result = false;
            return false;
        }
    }
}
