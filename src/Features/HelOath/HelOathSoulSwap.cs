/*
 * Runs the local player's soul swap and mirrors other players' swaps. On the configured button
 * press, Update picks a ghost companion's landing spot and checks stamina. It then either commits
 * at once or starts a cast animation and lets the AnimatedSwap coroutine commit at the animation's
 * teleport instant. Commit spends a soul and stamina, moves the player and broadcasts the swap.
 * Register installs three RPC handlers so other clients play the cast start, end and swap effects.
 * castingPlayer blocks new casts until the coroutine finishes, and RemoteCasts links a remote
 * start to its later swap so the swap's effects are not played twice.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using HaldorExpansion.Features.Cestus;
using HaldorExpansion.Features.StaminaCape;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorExpansion.Features.HelOath
{
    internal static class HelOathSoulSwap
    {
        /// <summary>
        /// Share of maximum stamina that a swap costs; a player with 200 maximum stamina pays 80.
        /// </summary>
        internal const float StaminaCostFraction = 0.40f;
        /// <summary>
        /// Read by reflection and overwritten with the landing height after a teleport, so the
        /// character's fall tracking restarts from the new position.
        /// </summary>
        private static readonly FieldInfo MaxAirAltitude = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
        /// <summary>
        /// The RPC names here must match on every client, because the handlers in Register and the
        /// broadcasts below use the same strings.
        /// </summary>
        private const string SwapFxRpc = "HE_HelGhostSoulSwap_v3";
        private static bool loggedMissingFallField;
        private const string StartRpc = "HE_HelGhostSoulSwapStart_v1";
        private const string EndRpc = "HE_HelGhostSoulSwapEnd_v1";
        /// <summary>
        /// ZInput is looked up by name. Both methods are bound to fast delegates once, and the
        /// reflective Invoke is used only when binding fails.
        /// </summary>
        private static readonly MethodInfo GetButtonDown = AccessTools.Method(AccessTools.TypeByName("ZInput"), "GetButtonDown", new[]{typeof(string)});
        private static readonly MethodInfo TakeInput = AccessTools.Method(typeof(Player), "TakeInput");
        private static readonly Func<Player, bool> TakeInputFast = Bind<Func<Player,bool>>(TakeInput);
        private static readonly Func<string, bool> GetButtonDownFast = Bind<Func<string,bool>>(GetButtonDown);
        /// <summary>
        /// A one-element argument array reused on each reflective call, so the fallback allocates
        /// no new array per frame.
        /// </summary>
        private static readonly object[] ButtonArguments = new object[1];
        /// <summary>
        /// Holds the last remote cast start for each player, keyed weakly so destroyed players drop
        /// out of the table.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, RemoteCast> RemoteCasts = new ConditionalWeakTable<Player, RemoteCast>();
        /// <summary>
        /// Set while the local animated swap runs and cleared in the coroutine's finally block;
        /// IsCastLocked reads it to refuse a second cast.
        /// </summary>
        private static Player castingPlayer;

        /// <summary>
        /// Index -1 means no start is waiting, or the start has already been matched by a swap.
        /// </summary>
        private sealed class RemoteCast
        {
            internal string Token;
            internal float At;
            internal int Index = -1;
        }

        /// <summary>
        /// Returns null when the method is missing or its signature does not fit T, and the callers
        /// then fall back to MethodInfo.Invoke.
        /// </summary>
        private static T Bind<T>(MethodInfo method) where T : class
        {
            if (method == null) return null;
            try { return Delegate.CreateDelegate(typeof(T), method) as T; }
            catch (ArgumentException) { return null; }
            catch (MemberAccessException) { return null; }
        }

        private static bool AcceptsInput(Player player)
            => TakeInputFast != null ? TakeInputFast(player) : (bool)TakeInput.Invoke(player, null);

        private static bool ButtonPressed(string name)
        {
            if (GetButtonDownFast != null) return GetButtonDownFast(name);
            ButtonArguments[0] = name;
            return (bool)GetButtonDown.Invoke(null, ButtonArguments);
        }

        internal static bool IsCastLocked(Player player)
            => player != null && player == Player.m_localPlayer && player == castingPlayer;

        /// <summary>
        /// Each handler captures this player and view. Every handler first calls ValidRemote, so
        /// only the view's current owner can drive the mirrored effects on other clients.
        /// </summary>
        internal static void Register(Player player, ZNetView view)
        {
            if (player == null || view == null || !view.IsValid()) return;
            // The fields are read in the same order that BroadcastStart writes them. A start more
            // than 35 units from the mirrored position is ignored.
            view.Register<ZPackage>(StartRpc, (sender, packet) =>
            {
                if (!ValidRemote(view, sender) || player == null) return;
                try
                {
                    int index = packet.ReadInt();
                    string token = packet.ReadString();
                    Vector3 before = packet.ReadVector3();
                    if (!ValidBody(index, token) || !Finite(before) ||
                        (before - player.transform.position).sqrMagnitude > 35f * 35f) return;
                    // The entry is created on the first start, and each later start overwrites it.
                    RemoteCast cast = RemoteCasts.GetValue(player, _ => new RemoteCast());
                    cast.Index = index;
                    cast.Token = token;
                    cast.At = Time.time;
                    HelOathSoulSwapAnimation.BeginRemote(player);
                    HelOathSoulSwapEffects.BeginAura(player);
                    player.GetComponent<HelOathGhostCompanions>()?.BeginSwapAura(index, token);
                    HelOathSoulSwapAudio.Play(player, before);
                }
                catch (Exception error)
                {
                    HaldorExpansionPlugin.Log?.LogWarning("[Hel Soul Swap] Remote cast start: " + error.Message);
                }
            });
            // The bool payload carries nothing; only the sender check matters.
            view.Register<bool>(EndRpc, (sender, ignored) =>
            {
                if (ValidRemote(view, sender)) HelOathSoulSwapAnimation.EndRemote(player);
            });
            // The fields are read in the same order that Commit writes them: index, token, from,
            // to.
            view.Register<ZPackage>(SwapFxRpc, (sender, packet) =>
            {
                if (!ValidRemote(view, sender)) return;
                try
                {
                    int index = packet.ReadInt();
                    string token = packet.ReadString();
                    Vector3 before = packet.ReadVector3();
                    Vector3 after = packet.ReadVector3();
                    if (!ValidBody(index, token) || !Finite(before) || !Finite(after)) return;
                    // Ignore swaps whose endpoints are both far from this player's mirrored position.
                    if ((before - player.transform.position).sqrMagnitude > 35f * 35f &&
                        (after - player.transform.position).sqrMagnitude > 35f * 35f) return;
                    // A swap is prepared when a start for the same index and token arrived less
                    // than 1.5 s earlier. For example, a start at 10.0 and a swap at 10.2 is
                    // prepared; a swap at 12.0 is not, so it plays full visuals and the sound at
                    // the landing point.
                    RemoteCast cast;
                    bool prepared = RemoteCasts.TryGetValue(player, out cast) &&
                        cast.Index == index && cast.Token == token && Time.time - cast.At < 1.5f;
                    // Clearing the index keeps a repeated swap packet from matching the same start
                    // again.
                    if (prepared) cast.Index = -1;
                    player.GetComponent<HelOathGhostCompanions>()?.RemoteSwap(index, token, prepared);
                    HelOathSoulSwapEffects.PlayVisuals(player, before, after, !prepared);
                    if (!prepared) HelOathSoulSwapAudio.Play(player, after);
                }
                catch (Exception error)
                {
                    HaldorExpansionPlugin.Log?.LogWarning("[Hel Soul Swap] Remote visual update: " + error.Message);
                }
            });
        }

        /// <summary>
        /// Runs every frame for the local player. The cheap eligibility checks come first, then
        /// prewarming, and the button is read last.
        /// </summary>
        internal static void Update(Player player)
        {
            if (player == null || player != Player.m_localPlayer || IsCastLocked(player) ||
                HelOathConfiguration.SoulSwapButton == null || GetButtonDown == null || TakeInput == null ||
                !HelOathGhostPreview.Eligible(player)) return;
            // These calls load the clip and the sound before the first cast; after the first
            // attempt they do no work.
            HelOathSoulSwapAudio.Prewarm();
            HelOathSoulSwapAnimation.Prewarm();
            if (!AcceptsInput(player) || HaldorExpansion.Patches.AbilityInteractionPriority.ShouldSuppress(player) ||
                !ButtonPressed(HelOathConfiguration.SoulSwapButton.Name)) return;
            HelOathGhostCompanions companions = player.GetComponent<HelOathGhostCompanions>();
            if (companions == null || !companions.TrySelectSwap(out int selected, out string token, out Vector3 landing))
            {
                player.Message(MessageHud.MessageType.Center, HelOathIds.SoulSwapUnavailableKey); return;
            }
            if (!HasEnoughStamina(player))
            {
                player.Message(MessageHud.MessageType.Center, HelOathIds.SoulSwapNoStaminaKey); return;
            }
            // Start in place; after the animation delay the already-selected token is resolved
            // again and either committed or dropped at the teleport instant.
            if (HaldorExpansionPlugin.Instance == null || !HelOathSoulSwapAnimation.TryBegin(player))
            {
                Commit(player, companions, selected, token, landing, false); return;
            }
            // Set before the coroutine starts so that Update returns early on the following
            // frames.
            castingPlayer = player;
            HelOathSoulSwapEffects.BeginAura(player);
            companions.BeginSwapAura(selected, token);
            HelOathSoulSwapAudio.Play(player, player.transform.position);
            // Peers start their own animation and aura now; a swap packet within 1.5 s then counts
            // as prepared on their side.
            BroadcastStart(player, selected, token, player.transform.position);
            HaldorExpansionPlugin.Instance.StartCoroutine(AnimatedSwap(player, companions, selected, token));
        }

        /// <summary>
        /// Waits TeleportDelay, then resolves and commits the chosen companion. It then waits out
        /// the rest of Duration (0.3333 − 0.125 ≈ 0.208 s) before ending the animation and
        /// releasing the lock.
        /// </summary>
        private static IEnumerator AnimatedSwap(Player player, HelOathGhostCompanions companions,
                                                int selected, string token)
        {
            try
            {
                yield return new WaitForSeconds(HelOathSoulSwapAnimation.TeleportDelay);
                // Resolve at the teleport frame, not at cast start; the caster may have died
                // or lost stamina in the meantime.
                if (player != null && player == Player.m_localPlayer && !player.IsDead() && companions != null &&
                    companions.TryResolveSwap(selected, token, out Vector3 landing))
                {
                    // Stamina is checked again here. If it is short, only the message shows, and
                    // no soul or stamina is spent.
                    if (HasEnoughStamina(player)) Commit(player, companions, selected, token, landing, true);
                    else player.Message(MessageHud.MessageType.Center, HelOathIds.SoulSwapNoStaminaKey);
                }
                yield return new WaitForSeconds(Mathf.Max(0f,
                    HelOathSoulSwapAnimation.Duration - HelOathSoulSwapAnimation.TeleportDelay));
            }
            finally
            {
                HelOathSoulSwapAnimation.End(player);
                BroadcastEnd(player);
                castingPlayer = null;
            }
        }

        /// <summary>
        /// Max keeps a negative maximum stamina from giving a negative cost; a null player costs 0.
        /// </summary>
        private static float StaminaCost(Player player)
            => player == null ? 0f : Mathf.Max(0f, player.GetMaxStamina()) * StaminaCostFraction;

        /// <summary>
        /// The 0.001 tolerance absorbs float rounding. With a cost of 40, a stamina of 39.9995
        /// still passes.
        /// </summary>
        private static bool HasEnoughStamina(Player player)
            => player != null && player.GetStamina() + .001f >= StaminaCost(player);

        /// <summary>
        /// When the field is missing or setting it throws, the warning is written only the first
        /// time.
        /// </summary>
        private static void ResetFallHistory(Player player, float newAltitude)
        {
            try { if (MaxAirAltitude != null) { MaxAirAltitude.SetValue(player, newAltitude); return; } }
            catch (Exception error)
            {
                if (!loggedMissingFallField) HaldorExpansionPlugin.Log?.LogWarning("[Hel Soul Swap] Cannot reset fall history: " + error.Message);
            }

            // If this Valheim build lacks the field, log once.
            if (loggedMissingFallField) return;
            loggedMissingFallField = true;
            HaldorExpansionPlugin.Log?.LogWarning("[Hel Soul Swap] Fall history reset unavailable on this Valheim build.");
        }

        /// <summary>
        /// prepared is true when the cast-start effects have already played; then the visuals are
        /// told so and no landing sound plays. If SpendSwapSoul fails, no stamina is spent and the
        /// player does not move.
        /// </summary>
        private static void Commit(Player player, HelOathGhostCompanions companions, int selected,
                                   string token, Vector3 landing, bool prepared)
        {
            if (player == null || companions == null || !HasEnoughStamina(player)) return;
            if (!HelOathGhostPreview.SpendSwapSoul(player, selected, token)) return;
            float cost = StaminaCost(player);
            if (cost > 0f) StaminaCapeRuntime.SpendPlayerStamina(player, cost);
            // from is captured before the move so the visuals and the broadcast carry both
            // endpoints.
            Vector3 from = player.transform.position, to = landing;
            Rigidbody body = player.GetComponent<Rigidbody>();
            HelOathSoulSwapEffects.PlayVisuals(player, from, to, !prepared);
            if (!prepared) HelOathSoulSwapAudio.Play(player, to);
            // The transform and the rigidbody are both moved and the velocity is zeroed, so the
            // next physics step starts at rest on the landing point.
            player.transform.position = to;
            if (body != null) body.position = to;
            if (body != null) body.linearVelocity = Vector3.zero;
            ResetFallHistory(player, to.y);
            companions.CompleteSwap(selected, token, prepared);
            ZNetView view = HelOathNetwork.View(player);
            // Only the owner broadcasts, so remote copies of this player never resend the swap.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZPackage packet = new ZPackage();
            // The write order must match the read order in the SwapFxRpc handler.
            HelOathNetwork.Write(packet, selected); HelOathNetwork.Write(packet, token); HelOathNetwork.Write(packet, from); HelOathNetwork.Write(packet, to);
            view.InvokeRPC(ZNetView.Everybody, SwapFxRpc, packet);
        }

        private static void BroadcastStart(Player player, int index, string token, Vector3 before)
        {
            ZNetView view = HelOathNetwork.View(player);
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZPackage packet = new ZPackage();
            HelOathNetwork.Write(packet, index);
            HelOathNetwork.Write(packet, token);
            HelOathNetwork.Write(packet, before);
            view.InvokeRPC(ZNetView.Everybody, StartRpc, packet);
        }

        private static void BroadcastEnd(Player player)
        {
            ZNetView view = HelOathNetwork.View(player);
            if (view != null && view.IsValid() && view.IsOwner())
                view.InvokeRPC(ZNetView.Everybody, EndRpc, true);
        }

        /// <summary>
        /// Rejects the owner's own view, any sender that is not the ZDO owner, and instances
        /// without a graphics device, which have no effects to show.
        /// </summary>
        private static bool ValidRemote(ZNetView view, long sender)
            => view != null && view.IsValid() && !view.IsOwner() && view.GetZDO() != null &&
               sender == view.GetZDO().GetOwner() && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        /// <summary>
        /// The index must lie in [0, Limit), and the token must be 32 hex digits in Guid "N"
        /// format.
        /// </summary>
        private static bool ValidBody(int index, string token)
            => index >= 0 && index < HelOathGhostRules.Limit && token != null && token.Length == 32 &&
               Guid.TryParseExact(token, "N", out _);

        private static bool Finite(Vector3 point)
            => !float.IsNaN(point.x) && !float.IsNaN(point.y) && !float.IsNaN(point.z) &&
               !float.IsInfinity(point.x) && !float.IsInfinity(point.y) && !float.IsInfinity(point.z);
    }
}
