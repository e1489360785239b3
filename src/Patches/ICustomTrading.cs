/*
 * Harmony patches for the store screen, the cestus weapon and incoming damage. The store patches
 * refresh custom stock before the item list is built and remove it again whenever Haldor's store
 * is shown or hidden. While the sell button is updated or an item is sold, the store patches swap
 * priced clones into matching inventory items and restore them in a finalizer. The other patches
 * report cestus charge in place of adrenaline, block attacks and controls during a cast lock, and
 * skip the cestus hit-stop. They also register the Facebreaker parts on each character and let the
 * cestus shield absorb damage before it is applied.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace HaldorExpansion.Patches
{
    // ── FillList patch ────────────────────────────────────────────────────────
    [HarmonyPatch(typeof(StoreGui), "FillList")]
    internal static class CustomTradingFillPatch
    {
        /// <summary>
        /// Reflected private field; if the lookup fails it stays null and every GetTrader call
        /// returns null instead of throwing.
        /// </summary>
        private static readonly FieldInfo TraderField = AccessTools.Field(typeof(StoreGui), "m_trader");

        internal static Trader GetTrader(StoreGui gui)
        {
            // Null comes back for a null gui, a missing field, or a field value that is not a
            // Trader, so callers must accept a null trader.
            return gui != null && TraderField != null ? TraderField.GetValue(gui) as Trader : null;
        }

        // Custom stock is refreshed before vanilla builds the list.
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(StoreGui __instance)
        {
            // Priority.Last puts this prefix after other prefixes on FillList; it still runs
            // before the vanilla body, and the trader passed may be null.
            Trading.CustomShopItems.Refresh(GetTrader(__instance));
        }
    }

    // Opening the store: the previous custom stock is removed before the new
    // stock is added.
    [HarmonyPatch(typeof(StoreGui), "Show")]
    internal static class CustomTradingShowPatch
    {
        /// <summary>
        /// Priority.First makes the old stock leave before any other Show prefix runs; __0 is the
        /// trader argument Show was called with.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Trader __0)
        {
            if (Trading.HaldorShopUpdater.IsHaldor(__0))
            {
                Trading.CustomShopItems.RemoveOwned(__0);
            }
        }
    }

    // Closing the store (player walks away or presses Esc): remove the custom
    // stock immediately.
    [HarmonyPatch(typeof(StoreGui), "Hide")]
    internal static class CustomTradingHidePatch
    {
        private static void Prefix(StoreGui __instance)
        {
            var trader = CustomTradingFillPatch.GetTrader(__instance);
            if (Trading.HaldorShopUpdater.IsHaldor(trader))
            {
                Trading.CustomShopItems.RemoveOwned(trader);
            }
        }
    }

    // ── Screen-local paid sale ──────────────────────────────────────────────
    // While the sell button is updated or an item is sold at Haldor, every
    // inventory item with a custom buy offer temporarily gets a SharedData
    // clone carrying the custom price. The originals are restored afterwards.
    internal static class CustomTradingSellScope
    {
        /// <summary>
        /// Nesting counter for Begin/End pairs: only the outermost Begin swaps shared data, and
        /// only the End that brings it back to 0 restores it.
        /// </summary>
        private static int depth;
        /// <summary>
        /// Static, so the fallback warning is logged at most once for the life of the process.
        /// </summary>
        private static bool warned;
        /// <summary>
        /// Each swapped item mapped to its real shared data, which End writes back.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, ItemDrop.ItemData.SharedData> Originals =
            new Dictionary<ItemDrop.ItemData, ItemDrop.ItemData.SharedData>();
        private sealed class CloneHolder
        {
            /// <summary>
            /// Keyed by price, so items with the same original shared data and the same price share
            /// one clone, while a different price gets its own clone.
            /// </summary>
            internal readonly Dictionary<int, ItemDrop.ItemData.SharedData> ByPrice =
                new Dictionary<int, ItemDrop.ItemData.SharedData>();
        }
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, CloneHolder> Clones =
            new Dictionary<ItemDrop.ItemData.SharedData, CloneHolder>();
        /// <summary>
        /// MemberwiseClone is protected, so it is called through reflection; the copy is shallow
        /// and any reference fields inside it still point at the original's objects.
        /// </summary>
        private static readonly MethodInfo CloneShared =
            typeof(object).GetMethod("MemberwiseClone",
                BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void SafeBegin(StoreGui gui)
        {
            // Begin has already raised depth when it throws, so End here brings depth back down
            // and restores any items swapped so far. The finalizer's later End then finds depth 0
            // and does nothing.
            try { Begin(gui); }
            catch (Exception e)
            {
                End();
                if (!warned)
                {
                    warned = true;
                    HaldorExpansionPlugin.Log?.LogWarning(
                        "[Custom trading] Sell preview fallback: " + e.Message);
                }
            }
        }

        // One clone per (original shared data, price).
        private static ItemDrop.ItemData.SharedData PricedClone(
            ItemDrop.ItemData.SharedData original, int price)
        {
            // Null only when the reflection lookup failed; Begin then skips the item, and it keeps
            // its normal value.
            if (CloneShared == null) return null;
            if (!Clones.TryGetValue(original, out var holder))
            {
                holder = new CloneHolder();
                Clones.Add(original, holder);
            }
            if (!holder.ByPrice.TryGetValue(price, out var clone))
            {
                clone = (ItemDrop.ItemData.SharedData)CloneShared.Invoke(original, null);
                // Only the clone's value changes, so other items that still point at the original
                // shared data keep their normal price.
                clone.m_value = price;
                holder.ByPrice.Add(price, clone);
            }
            return clone;
        }

        internal static void Begin(StoreGui gui)
        {
            // Post-increment: a depth of 0 becomes 1 and the swap goes ahead, while any nested
            // call just counts and returns.
            if (depth++ != 0) return;
            // Clearing here drops anything left over, so each scope starts from an empty state.
            Originals.Clear();
            Clones.Clear();

            Trader trader = CustomTradingFillPatch.GetTrader(gui);
            // These early returns still leave depth raised, so the matching End keeps the count
            // balanced.
            if (!Trading.CustomBuyItems.HasOffers
                || !Trading.HaldorShopUpdater.IsHaldor(trader)
                || Player.m_localPlayer == null)
            {
                return;
            }
            Inventory inv = Player.m_localPlayer.GetInventory();
            if (inv == null) return;

            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item == null || item.m_shared == null || item.m_dropPrefab == null) continue;
                // The stack size is passed along with the prefab name, so the price may depend on
                // how many items are in the stack; items without an offer keep their shared data.
                if (!Trading.CustomBuyItems.TryGetPrice(
                        item.m_dropPrefab.name, item.m_stack, out int price)) continue;

                ItemDrop.ItemData.SharedData clone = PricedClone(item.m_shared, price);
                if (clone == null) continue;
                Originals.Add(item, item.m_shared);
                // Swapped only after the original is recorded, so End can always put it back.
                item.m_shared = clone;
            }
        }

        internal static void End()
        {
            // A call with depth already 0 is ignored instead of going negative, and a nested End
            // only decrements.
            if (depth == 0 || --depth != 0) return;
            foreach (KeyValuePair<ItemDrop.ItemData, ItemDrop.ItemData.SharedData> pair in Originals)
            {
                pair.Key.m_shared = pair.Value;
            }
            Originals.Clear();
            // Clones are thrown away with the scope, so the next Begin builds fresh ones at the
            // current prices.
            Clones.Clear();
        }
    }

    [HarmonyPatch(typeof(StoreGui), "UpdateSellButton")]
    internal static class CustomTradingPreviewPatch
    {
        private static void Prefix(StoreGui __instance) => CustomTradingSellScope.SafeBegin(__instance);
        /// <summary>
        /// A finalizer runs whether or not UpdateSellButton throws, so priced clones never outlive
        /// the call; returning __exception rethrows it unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            CustomTradingSellScope.End();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(StoreGui), "SellItem")]
    internal static class CustomTradingSellPatch
    {
        private static void Prefix(StoreGui __instance) => CustomTradingSellScope.SafeBegin(__instance);
        /// <summary>
        /// Same scope around SellItem, so the sale runs while matching items carry the custom
        /// price.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            CustomTradingSellScope.End();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "GetAdrenaline")]
    internal static class CestusAdrenalineValuePatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Other players' adrenaline is left as vanilla computed it.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            if (Features.Cestus.CestusRuntime.ShouldForceHideCestusHudBar(__instance))
            {
                // Hiding is checked before mirroring: reporting 0 as both value and max hides the
                // bar.
                __result = 0f;
                return;
            }
            if (!Features.Cestus.CestusRuntime.ShouldMirrorCestusToAdrenaline(__instance)) return;
            // The cestus charge is reported in place of the player's real adrenaline.
            __result = Features.Cestus.CestusChargeRuntime.GetCestusCharge(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "GetMaxAdrenaline")]
    internal static class CestusAdrenalineMaxPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            if (Features.Cestus.CestusRuntime.ShouldForceHideCestusHudBar(__instance))
            {
                __result = 0f;
                return;
            }
            if (!Features.Cestus.CestusRuntime.ShouldMirrorCestusToAdrenaline(__instance)) return;
            // The max is fixed at 100, so the mirrored charge is read against a 100-point scale.
            __result = 100f;
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class AbilityInteractionPriority
    {
        /// <summary>
        /// Null if the private field is not found; the creature check is then skipped.
        /// </summary>
        private static readonly FieldInfo HoveringCreature =
            AccessTools.Field(typeof(Player), "m_hoveringCreature");
        /// <summary>
        /// A per-frame sample of the local player; sampledFrame starts at -1, so nothing counts
        /// until the first Update.
        /// </summary>
        private static Player sampledPlayer;
        private static bool interactionPressed;
        private static int sampledFrame = -1;

        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            // The frame stamp makes ShouldSuppress answer false on any later frame, so a press
            // only counts in the frame it was sampled.
            sampledFrame = Time.frameCount;
            sampledPlayer = __instance;
            // ZInput.instance is checked before GetButtonDown is called; the crosshair search runs
            // only on the frame Use goes down.
            interactionPressed = ZInput.instance != null
                && ZInput.GetButtonDown("Use")
                && HasInteractableUnderCrosshair(__instance);
        }

        /// <summary>
        /// True only in the sampled frame, for the sampled local player, after a Use press over an
        /// interactable, while the player is neither attacking nor dodging.
        /// </summary>
        internal static bool ShouldSuppress(Player player)
        {
            return player != null
                && player == sampledPlayer
                && sampledFrame == Time.frameCount
                && interactionPressed
                && !player.InAttack()
                && !player.InDodge();
        }

        private static bool HasInteractableUnderCrosshair(Player player)
        {
            // The hover object is tried first; the reflected hovering creature is only a fallback.
            GameObject target = player.GetHoverObject();
            if (ContainsInteractable(target)) return true;
            Component hoveringCreature = HoveringCreature != null
                ? HoveringCreature.GetValue(player) as Component
                : null;
            return hoveringCreature != null && ContainsInteractable(hoveringCreature.gameObject);
        }

        private static bool ContainsInteractable(GameObject target)
        {
            if (target == null) return false;
            // Searches the object and its parents, including inactive components, so a child
            // collider under an interactable still counts.
            MonoBehaviour[] behaviours = target.GetComponentsInParent<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (behaviours[i] != null && behaviours[i] is Interactable)
                {
                    return true;
                }
            }
            return false;
        }
    }

    // Humanoid.StartAttack: no attack may start while a cast holds the input
    // lock; queued attack and block state are cleared.
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class CestusAttackBlockDuringCastPatch
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // Non-player humanoids and remote players fall through to vanilla StartAttack.
            if (!(__instance is Player player)) return true;
            if (Player.m_localPlayer == null || player != Player.m_localPlayer) return true;
            // Any one of the three cast locks is enough to block the attack.
            if (!Features.Cestus.CestusRuntime.IsCestusInputLocked(player)
                && !Features.Cestus.CestusFacebreaker.IsCastLocked(player)
                && !Features.HelOath.HelOathSoulSwap.IsCastLocked(player)) return true;

            Features.Cestus.CestusAbility.ClearHumanoidAttackState(player);
            Features.Cestus.CestusAbility.ClearHumanoidBlockState(player);
            // Returning false skips vanilla StartAttack, and the caller sees false, as if no
            // attack could start.
            __result = false;
            return false;
        }
    }

    // While a cast holds the input lock, no control input reaches the player.
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class CestusCastInputLockPatch
    {
        private static void Prefix(Player __instance,
            ref Vector3 movedir, ref bool attack, ref bool secondaryAttack,
            ref bool block, ref bool blockHold, ref bool jump, ref bool crouch)
        {
            // These ref arguments are rewritten before vanilla SetControls reads them.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            if (!Features.Cestus.CestusRuntime.IsCestusInputLocked(__instance)
                && !Features.Cestus.CestusFacebreaker.IsCastLocked(__instance)
                && !Features.HelOath.HelOathSoulSwap.IsCastLocked(__instance))
            {
                // Without a lock only the vanilla block input may be overridden.
                if (Features.Cestus.CestusFacebreaker.OverridesVanillaBlock(__instance))
                {
                    block = false;
                    blockHold = false;
                }
                return;
            }
            // Movement and every action input are zeroed for as long as any cast lock holds.
            movedir = Vector3.zero;
            attack = false;
            secondaryAttack = false;
            block = false;
            blockHold = false;
            // A held jump would otherwise trigger the instant the cast ends.
            jump = false;
            crouch = false;
        }
    }

    // The shield overlay is driven from the HUD's own update tick.
    [HarmonyPatch(typeof(Hud), "Update")]
    internal static class CestusShieldHudPatch
    {
        private static void Postfix(Hud __instance)
        {
            if (__instance == null) return;
            Player player = Player.m_localPlayer;
            // The player may be null here, for example before a local player exists; the overlay
            // call receives it as it is.
            Features.Cestus.CestusHudView.UpdateCestusShieldOverlay(__instance, player);
        }
    }

    // Cestus attacks skip the vanilla melee hit-stop (Character.FreezeFrame(0.15)).
    [HarmonyPatch(typeof(Character), "FreezeFrame")]
    internal static class CestusHitStopPatch
    {
        private const float VanillaMeleeHitStopSeconds = 0.15f;
        private const float DurationEpsilon = 0.001f;

        [HarmonyPrefix]
        private static void Prefix(Character __instance, ref float duration)
        {
            // Only durations within 0.001 of 0.15 count as melee hit-stop: 0.1505 goes on to the
            // next checks, 0.2 is left untouched.
            if (Mathf.Abs(duration - VanillaMeleeHitStopSeconds) > DurationEpsilon) return;
            Player player = __instance as Player;
            // Non-players and players who are not in an attack keep their hit-stop.
            if (player == null || !player.InAttack()) return;
            if (!Features.Cestus.CestusEquipment.IsCestusWeapon(player.GetCurrentWeapon())) return;
            // A zero duration replaces the hit-stop for the current cestus attack.
            duration = 0f;
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class CestusFacebreakerNetworkPatch
    {
        private static void Postfix(Character __instance)
        {
            // Registration is repeated from ZNetView.Awake with the view itself, so these calls
            // pass null for it.
            Features.Cestus.CestusFacebreakerNetwork.Register(__instance, null);
            Features.Cestus.CestusFacebreakerAnimation.Register(__instance, null);
            Features.Cestus.CestusFacebreakerAudio.Register(__instance, null);
            Features.Cestus.CestusFacebreakerFx.Register(__instance, null);
        }
    }

    [HarmonyPatch(typeof(ZNetView), "Awake")]
    internal static class CestusFacebreakerViewReadyPatch
    {
        private static void Postfix(ZNetView __instance)
        {
            if (__instance == null) return;
            // Only net views on a character register; the view is handed to the same four Register
            // calls as in Character.Awake.
            Character character = __instance.GetComponent<Character>();
            if (character != null)
            {
                Features.Cestus.CestusFacebreakerNetwork.Register(character, __instance);
                Features.Cestus.CestusFacebreakerAnimation.Register(character, __instance);
                Features.Cestus.CestusFacebreakerAudio.Register(character, __instance);
                Features.Cestus.CestusFacebreakerFx.Register(character, __instance);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    internal static class CestusFacebreakerPullMovementPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            // Runs after vanilla's fixed update, with the network pull step before cast facing;
            // the cast to Player yields null for non-player characters.
            Features.Cestus.CestusFacebreakerNetwork.AfterCharacterFixedUpdate(__instance);
            Features.Cestus.CestusFacebreaker.MaintainCastFacing(__instance as Player);
        }
    }

    // Incoming damage is absorbed by the shield before it is applied.
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class CestusShieldDamagePatch
    {
        /// <summary>
        /// Priority.First + 1 is higher than First, so the shield takes its share before other
        /// prefixes that run at First.
        /// </summary>
        [HarmonyPriority(Priority.First + 1)]
        private static void Prefix(Character __instance, HitData __0)
        {
            Player player = __instance as Player;
            // Absorption runs only for the living local player while a hit can land normally, and
            // never during teleport, debug flight or cutscenes.
            if (player == null || player != Player.m_localPlayer
                || __0 == null || player.IsDead() || player.GetHealth() <= 0f
                || player.IsTeleporting() || player.IsDebugFlying() || player.InCutscene()) return;
            // Those systems already completed their internal subtraction/absorption step.
            if (Features.DelayedDoom.DelayedDoomRuntime.IsDelayedDoomInternalDamage(player)
                || Features.NornThread.NornThreadRuntime.IsGraceActive(player)) return;
            float total = Combat.HitDamageMath.GetHitTotalDamage(__0);
            // Hits with no positive total damage leave the shield untouched.
            if (total <= 0f) return;
            float blocked = Features.Cestus.CestusShieldRuntime.AbsorbCestusShield(player, total);
            // The hit is scaled by the share not absorbed: total 50 with 20 blocked gives a factor
            // of 0.6, leaving 30, and Clamp01 keeps the factor between 0 and 1.
            if (blocked > 0f) __0.m_damage.Modify(Mathf.Clamp01((total - blocked) / total));
        }
    }
}
