/*
 * Plays a custom clip on a player by wrapping the player's animator controller in an
 * AnimatorOverrideController, pointing every clip whose name contains "point" at that clip, and
 * then starting the point emote. The clip is either the Facebreaker clip, loaded once from an
 * embedded AssetBundle, or a soul-swap clip passed in by the caller. The local caster also sends
 * an RPC, so other clients install the same override on their copy of that player, with a timeout.
 * Restoring is deferred: a coroutine waits until the emote, the clip and any transitions have been
 * idle for two frames, or two seconds pass, then reapplies the saved baseline overrides.
 * Per-player state lives in a weak table, and a revision counter makes superseded restore
 * coroutines do nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorExpansion.Features.Cestus
{
    // Every client temporarily points its existing point-emote state at one Facebreaker
    // clip inside its local animator graph.
    internal static class CestusFacebreakerAnimation
    {
        /// <summary>
        /// Name of the embedded manifest resource that LoadClip reads; if it is missing, LoadClip
        /// logs a warning and every install attempt fails.
        /// </summary>
        private const string BundleResource = "HaldorExpansion.Assets.haldor_facebreaker";
        private const string AnimationName = "Facebreaker";
        /// <summary>
        /// Matched case-insensitively as a substring of original clip names in ApplyClip, and also
        /// passed to StartEmote, so the emote that plays is the one whose clips were replaced.
        /// </summary>
        private const string EmoteName = "point";
        /// <summary>
        /// Both RPC names must be the same on every client, because Register binds handlers by
        /// these exact strings.
        /// </summary>
        private const string CastVisualRpc = "valrator_he_cestus_facebreaker_anim_v1";
        private const string StopVisualRpc = "valrator_he_cestus_facebreaker_anim_end_v1";
        /// <summary>
        /// Measured with Time.unscaledTime, so a zero or changed timeScale does not stretch the
        /// wait in WaitForEmoteExit.
        /// </summary>
        private const float ExitWaitTimeoutSeconds = 2.0f;
        /// <summary>
        /// Number of consecutive idle frames WaitForEmoteExit needs before it restores the baseline
        /// clips.
        /// </summary>
        private const int ExitStableFrames = 2;
        /// <summary>
        /// Reflection handles are null if the member cannot be found; each use either checks for
        /// null or uses the null-conditional operator.
        /// </summary>
        private static readonly FieldInfo AnimatorField = AccessTools.Field(typeof(Character), "m_animator");
        private static readonly FieldInfo CharacterView = AccessTools.Field(typeof(Character), "m_nview");
        private static readonly MethodInfo StopEmote = AccessTools.Method(typeof(Player), "StopEmote", Type.EmptyTypes);
        /// <summary>
        /// Records views that already have the two RPC handlers, so a second Register call for the
        /// same view does not register them again.
        /// </summary>
        private static readonly ConditionalWeakTable<ZNetView, object> Registered = new ConditionalWeakTable<ZNetView, object>();
        /// <summary>
        /// Per-player animation state; the weak table lets a destroyed Player be collected without
        /// an explicit cleanup step.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, VisualState> Visuals =
            new ConditionalWeakTable<Player, VisualState>();
        /// <summary>
        /// Shared list that the Animator clip-info queries fill, reused each frame instead of
        /// allocating a new list.
        /// </summary>
        private static readonly List<AnimatorClipInfo> ClipInfoBuffer =
            new List<AnimatorClipInfo>(8);

        /// <summary>
        /// False on a null graphics device, as in batch mode; InstallOverride then refuses, so no
        /// animation work is done.
        /// </summary>
        private static bool CanRender
        {
            get { return SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null; }
        }

        /// <summary>
        /// Original is the controller in use before wrapping and is put back by
        /// DiscardStaleOverride. BaselineOverrides is the untouched override list captured from a
        /// fresh controller. Revision is incremented by CancelPendingRestore to invalidate running
        /// restore coroutines.
        /// </summary>
        private sealed class VisualState
        {
            internal Animator Animator;
            internal RuntimeAnimatorController Original;
            internal AnimatorOverrideController Override;
            internal Coroutine RemoteTimeout;
            internal Coroutine PendingRestore;
            internal int Revision;
            internal List<KeyValuePair<AnimationClip, AnimationClip>> BaselineOverrides;
            internal List<KeyValuePair<AnimationClip, AnimationClip>> Replacements;
            internal bool ClipInjected;
            internal AnimationClip ActiveClip;
            internal bool SoulSwapActive;
        }

        /// <summary>
        /// Set at most once by LoadClip; attemptedLoad stops a failed load from being retried on
        /// every cast.
        /// </summary>
        private static AnimationClip castClip;
        private static AssetBundle bundle;
        private static bool attemptedLoad;

        /// <summary>
        /// Returns null if the reflected field was not found or the player has no view.
        /// </summary>
        private static ZNetView View(Player player)
        {
            if (player == null || CharacterView == null)
            {
                return null;
            }

            return CharacterView.GetValue(player) as ZNetView;
        }

        /// <summary>
        /// Only Player instances take part. The handlers capture this player and view, so each view
        /// is registered once, and the Registered entry is written after both handlers are in
        /// place.
        /// </summary>
        internal static void Register(Character character, ZNetView view = null)
        {
            Player player = character as Player;
            if (player == null)
            {
                return;
            }

            if (view == null)
            {
                view = View(player);
            }

            if (view == null || !view.IsValid() || Registered.TryGetValue(view, out _))
            {
                return;
            }

            // Broadcasts go to everybody, including the caster, so the caster's own client skips
            // them here. Durations outside 0.3–2.0 seconds are rejected, and so are casts sent by
            // anyone other than the ZDO owner.
            view.Register<float>(CastVisualRpc, (long sender, float seconds) =>
            {
                if (!ValidSender(view, sender) || player == Player.m_localPlayer ||
                    float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds < 0.3f || seconds > 2.0f)
                {
                    return;
                }

                // The timeout is the duration plus 0.3 seconds; for example, 1.2 seconds restores
                // after 1.5 seconds unless a stop RPC arrives first.
                if (InstallOverride(player) && HaldorExpansionPlugin.Instance != null)
                {
                    VisualState state = Visuals.GetValue(player, _ => new VisualState());
                    if (state.RemoteTimeout != null)
                    {
                        HaldorExpansionPlugin.Instance.StopCoroutine(state.RemoteTimeout);
                    }
                    state.RemoteTimeout =
                        HaldorExpansionPlugin.Instance.StartCoroutine(RemoteExpiry(player, seconds + 0.3f));
                }
            });
            // A Facebreaker stop is ignored while a soul-swap clip is playing, so it cannot cut
            // that animation short.
            view.Register<bool>(StopVisualRpc, (long sender, bool ignored) =>
            {
                if (ValidSender(view, sender) && player != Player.m_localPlayer && !IsSoulSwapActive(player))
                {
                    RestoreAfterEmote(player);
                }
            });
            Registered.Add(view, new object());
        }

        /// <summary>
        /// Only the current owner of the view's ZDO may drive its animation; this fails if the view
        /// or ZDO is gone.
        /// </summary>
        private static bool ValidSender(ZNetView view, long sender)
        {
            return view != null && view.IsValid() && view.GetZDO() != null &&
                   view.GetZDO().GetOwner() == sender;
        }

        /// <summary>
        /// Only the local player may start the cast. The broadcast is sent before the emote starts;
        /// if StartEmote throws, the clip is restored and a stop RPC undoes the remote overrides.
        /// </summary>
        internal static bool TryBegin(Player player)
        {
            if (player == null || player != Player.m_localPlayer || !InstallOverride(player))
            {
                return false;
            }

            try
            {
                Broadcast(player, CastVisualRpc, CestusFacebreaker.CastAnimationDurationSeconds);
                player.StartEmote(EmoteName, oneshot: true);
                return true;
            }
            catch (Exception ex)
            {
                HaldorExpansionPlugin.Log?.LogWarning(
                    "[Facebreaker Animation] Emote start failed: " + ex.Message);
                RestorePointClip(player);
                Broadcast(player, StopVisualRpc, true);
                return false;
            }
        }

        /// <summary>
        /// Same as TryBegin, but it uses the caller's clip, marks the state as soul swap, and sends
        /// no RPC.
        /// </summary>
        internal static bool TryBeginSoulSwap(Player player, AnimationClip clip)
        {
            if (player == null || player != Player.m_localPlayer || clip == null ||
                !InstallOverride(player, clip, soulSwap: true))
            {
                return false;
            }

            try
            {
                player.StartEmote(EmoteName, oneshot: true);
                return true;
            }
            catch (Exception ex)
            {
                HaldorExpansionPlugin.Log?.LogWarning(
                    "[Soul Swap Animation] Start failed: " + ex.Message);
                RestorePointClip(player);
                return false;
            }
        }

        /// <summary>
        /// Applies a soul-swap clip to a non-local player; the RemoteExpiry timeout restores the
        /// clip after the duration plus 0.3 seconds unless EndRemoteSoulSwap comes first.
        /// </summary>
        internal static void BeginRemoteSoulSwap(Player player, AnimationClip clip, float duration)
        {
            if (player == null || player == Player.m_localPlayer || clip == null ||
                !InstallOverride(player, clip, soulSwap: true) ||
                HaldorExpansionPlugin.Instance == null)
            {
                return;
            }

            VisualState state = Visuals.GetValue(player, _ => new VisualState());
            if (state.RemoteTimeout != null)
            {
                HaldorExpansionPlugin.Instance.StopCoroutine(state.RemoteTimeout);
            }
            state.RemoteTimeout =
                HaldorExpansionPlugin.Instance.StartCoroutine(RemoteExpiry(player, duration + 0.3f));
        }

        /// <summary>
        /// True only while a soul-swap clip is injected; a Facebreaker injection leaves
        /// SoulSwapActive false.
        /// </summary>
        internal static bool IsSoulSwapActive(Player player)
        {
            return player != null && Visuals.TryGetValue(player, out VisualState state) &&
                   state.ClipInjected && state.SoulSwapActive;
        }

        /// <summary>
        /// Each end path acts on its own mode only: this ends only a soul swap, and EndLocal ends
        /// only a Facebreaker.
        /// </summary>
        internal static void EndSoulSwap(Player player)
        {
            if (IsSoulSwapActive(player))
            {
                EndCustomLocal(player, facebreaker: false);
            }
        }

        internal static void EndRemoteSoulSwap(Player player)
        {
            if (player != null && player != Player.m_localPlayer && IsSoulSwapActive(player))
            {
                RestoreAfterEmote(player);
            }
        }

        internal static void EndLocal(Player player)
        {
            if (!IsSoulSwapActive(player))
            {
                EndCustomLocal(player, facebreaker: true);
            }
        }

        /// <summary>
        /// Stops the emote through the private StopEmote method on the local player only; the clip
        /// itself is restored later by the deferred restore. Only the Facebreaker path tells other
        /// clients to stop.
        /// </summary>
        private static void EndCustomLocal(Player player, bool facebreaker)
        {
            if (player == null || !Visuals.TryGetValue(player, out VisualState state) ||
                state.Override == null || !state.ClipInjected)
            {
                return;
            }
            if (player == Player.m_localPlayer && player.InEmote() && StopEmote != null)
            {
                try
                {
                    StopEmote.Invoke(player, null);
                }
                catch (Exception ex)
                {
                    HaldorExpansionPlugin.Log?.LogWarning(
                        "[Facebreaker Animation] Emote stop failed: " + ex.Message);
                }
            }
            RestoreAfterEmote(player);
            if (facebreaker && player == Player.m_localPlayer)
            {
                Broadcast(player, StopVisualRpc, true);
            }
        }

        /// <summary>
        /// Does nothing if the player has no valid view, so the local animation can still play
        /// offline.
        /// </summary>
        private static void Broadcast<T>(Player player, string rpc, T arg)
        {
            ZNetView view = View(player);
            if (view != null && view.IsValid())
            {
                view.InvokeRPC(ZNetView.Everybody, rpc, new object[] { arg });
            }
        }

        /// <summary>
        /// The handle is cleared first so that RestoreAfterEmote does not call StopCoroutine on
        /// this running coroutine.
        /// </summary>
        private static IEnumerator RemoteExpiry(Player player, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (player != null && Visuals.TryGetValue(player, out VisualState state))
            {
                state.RemoteTimeout = null;
            }
            RestoreAfterEmote(player);
        }

        /// <summary>
        /// Schedules the restore instead of doing it now, because swapping clips while the emote is
        /// still blending out could make the original point pose flash.
        /// </summary>
        private static void RestoreAfterEmote(Player player)
        {
            if (player == null || !Visuals.TryGetValue(player, out VisualState state) ||
                state.Override == null || !state.ClipInjected)
            {
                return;
            }

            // A new emote generation supersedes any previous delayed restore.
            CancelPendingRestore(state);
            // A pending remote timeout is no longer needed once a restore has been scheduled.
            if (state.RemoteTimeout != null && HaldorExpansionPlugin.Instance != null)
            {
                HaldorExpansionPlugin.Instance.StopCoroutine(state.RemoteTimeout);
            }
            state.RemoteTimeout = null;

            // Without the plugin instance there is no host for coroutines, so the baseline is
            // restored at once.
            if (HaldorExpansionPlugin.Instance == null)
            {
                RestorePointClip(player);
                return;
            }

            state.PendingRestore = HaldorExpansionPlugin.Instance.StartCoroutine(
                WaitForEmoteExit(player, state, state.Revision));
        }

        /// <summary>
        /// The loop ends when the player is gone, the revision changes, or the animator no longer
        /// uses this override. It also ends after two consecutive idle frames, or on the deadline.
        /// </summary>
        private static IEnumerator WaitForEmoteExit(
            Player player,
            VisualState state,
            int revision)
        {
            float deadline = Time.unscaledTime + ExitWaitTimeoutSeconds;
            int stableFrames = 0;
            // Skips one frame so that a StopEmote call made just before can take effect in the
            // animator.
            yield return null;

            while (player != null && state.Revision == revision &&
                   state.Override != null && state.Animator != null &&
                   state.Animator.runtimeAnimatorController == state.Override)
            {
                bool inEmote = player.InEmote();
                bool customClipActive = IsCustomClipPlaying(state.Animator, state.ActiveClip);
                bool transitioning = IsAnimatorTransitioning(state.Animator);
                // Any activity resets the count. For example, idle, busy, idle, idle restores on
                // the fourth frame.
                if (inEmote || customClipActive || transitioning)
                {
                    stableFrames = 0;
                }
                else if (++stableFrames >= ExitStableFrames)
                {
                    break;
                }

                if (Time.unscaledTime >= deadline)
                {
                    HaldorExpansionPlugin.Log?.LogWarning(
                        "[Facebreaker Animation] Timed out waiting for the emote to exit; restoring original point clip (inEmote=" +
                        inEmote + ", clipActive=" + customClipActive + ", transition=" +
                        transitioning + ").");
                    break;
                }

                yield return null;
            }

            // If the revision changed, a newer install or restore owns the state, so nothing is
            // reapplied here.
            if (state.Revision == revision)
            {
                state.PendingRestore = null;
                RestorePointClip(player);
            }
        }

        /// <summary>
        /// Reports a transition on any layer; a disabled animator counts as not transitioning.
        /// </summary>
        private static bool IsAnimatorTransitioning(Animator animator)
        {
            if (animator == null || !animator.isActiveAndEnabled)
            {
                return false;
            }

            for (int layer = 0; layer < animator.layerCount; layer++)
            {
                if (animator.IsInTransition(layer))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A clip counts as playing only with a weight above 0.001, so tiny residual blend weights
        /// do not delay the restore.
        /// </summary>
        private static bool IsCustomClipPlaying(Animator animator, AnimationClip activeClip)
        {
            if (animator == null || !animator.isActiveAndEnabled || activeClip == null)
            {
                return false;
            }

            for (int layer = 0; layer < animator.layerCount; layer++)
            {
                animator.GetCurrentAnimatorClipInfo(layer, ClipInfoBuffer);
                for (int i = 0; i < ClipInfoBuffer.Count; i++)
                {
                    if (ClipInfoBuffer[i].clip == activeClip && ClipInfoBuffer[i].weight > 0.001f)
                    {
                        return true;
                    }
                }

                // A sufficiently blended taper can report the custom clip only while mixing
                // into the original point clip. Continue waiting until that toward-clip reaches
                // zero before restoring the shared asset.
                if (animator.IsInTransition(layer))
                {
                    animator.GetNextAnimatorClipInfo(layer, ClipInfoBuffer);
                    for (int i = 0; i < ClipInfoBuffer.Count; i++)
                    {
                        if (ClipInfoBuffer[i].clip == activeClip && ClipInfoBuffer[i].weight > 0.001f)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Incrementing Revision stops a running WaitForEmoteExit from restoring even if
        /// StopCoroutine cannot be called because the plugin instance is null.
        /// </summary>
        private static void CancelPendingRestore(VisualState state)
        {
            if (state == null)
            {
                return;
            }

            state.Revision++;
            if (state.PendingRestore != null && HaldorExpansionPlugin.Instance != null)
            {
                HaldorExpansionPlugin.Instance.StopCoroutine(state.PendingRestore);
            }
            state.PendingRestore = null;
        }

        /// <summary>
        /// Rebuilds the replacement list from the baseline on every call, so a clip injected
        /// earlier never survives. It returns false, and leaves the controller untouched, when no
        /// original clip name contains "point".
        /// </summary>
        private static bool ApplyClip(VisualState state, AnimationClip clip, bool soulSwap)
        {
            if (state == null || state.Override == null || state.BaselineOverrides == null ||
                clip == null)
            {
                return false;
            }

            if (state.Replacements == null)
            {
                state.Replacements = new List<KeyValuePair<AnimationClip, AnimationClip>>(
                    state.BaselineOverrides.Count);
            }
            List<KeyValuePair<AnimationClip, AnimationClip>> replacements = state.Replacements;
            replacements.Clear();
            replacements.AddRange(state.BaselineOverrides);

            int replaced = 0;
            for (int i = 0; i < replacements.Count; i++)
            {
                AnimationClip original = replacements[i].Key;
                if (original != null &&
                    original.name.IndexOf(EmoteName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Neighbouring states commonly share one clip object. Every occurrence
                    // must be replaced; otherwise the first hand signal can remain visible.
                    replacements[i] = new KeyValuePair<AnimationClip, AnimationClip>(original, clip);
                    replaced++;
                }
            }

            if (replaced == 0)
            {
                return false;
            }

            // The flags are set only after ApplyOverrides succeeds, so the state does not claim an
            // injection that never happened.
            state.Override.ApplyOverrides(replacements);
            state.ClipInjected = true;
            state.ActiveClip = clip;
            state.SoulSwapActive = soulSwap;
            return true;
        }

        /// <summary>
        /// The baseline is reapplied only while the animator still uses this override. The finally
        /// block clears the injection flags even if that step throws, so later calls do not treat
        /// the clip as still active.
        /// </summary>
        private static void RestorePointClip(Player player)
        {
            if (player == null || !Visuals.TryGetValue(player, out VisualState state) ||
                state.Override == null || !state.ClipInjected)
            {
                return;
            }

            try
            {
                if (state.Animator != null && state.Animator.runtimeAnimatorController ==
                    state.Override && state.BaselineOverrides != null)
                {
                    state.Override.ApplyOverrides(state.BaselineOverrides);
                }
            }
            catch (Exception ex)
            {
                HaldorExpansionPlugin.Log?.LogWarning(
                    "[Facebreaker Animation] Could not restore point clip: " + ex.Message);
            }
            finally
            {
                state.ClipInjected = false;
                state.ActiveClip = null;
                state.SoulSwapActive = false;
            }
        }

        /// <summary>
        /// The Facebreaker path; it fails when the bundle or clip could not be loaded.
        /// </summary>
        private static bool InstallOverride(Player player)
        {
            return LoadClip() && InstallOverride(player, castClip, soulSwap: false);
        }

        /// <summary>
        /// Refuses to switch between the soul-swap and Facebreaker modes while an emote of the
        /// other mode is playing. It reuses a matching override controller when possible and
        /// otherwise builds a new one.
        /// </summary>
        private static bool InstallOverride(Player player, AnimationClip clip, bool soulSwap)
        {
            if (!CanRender || clip == null)
            {
                return false;
            }

            Animator animator = AnimatorField?.GetValue(player) as Animator;
            if (animator == null || animator.runtimeAnimatorController == null)
            {
                return false;
            }

            VisualState state = Visuals.GetValue(player, _ => new VisualState());
            if (state.ClipInjected && state.SoulSwapActive != soulSwap && player.InEmote())
            {
                return false;
            }

            // A clip replacement belongs to one animator's override controller. Discard a
            // stale controller whenever the object changes or its Unity wrapper was destroyed.
            if (state.Override != null && state.Animator == animator &&
                animator.runtimeAnimatorController == state.Override)
            {
                // Reusing the controller starts a new generation, so a pending restore or timeout
                // from the previous cast must not undo the new clip.
                CancelPendingRestore(state);
                if (state.RemoteTimeout != null && HaldorExpansionPlugin.Instance != null)
                {
                    HaldorExpansionPlugin.Instance.StopCoroutine(state.RemoteTimeout);
                }
                state.RemoteTimeout = null;

                try
                {
                    return ApplyClip(state, clip, soulSwap);
                }
                catch (Exception ex)
                {
                    HaldorExpansionPlugin.Log?.LogWarning(
                        "[Facebreaker Animation] Clip override update failed: " + ex.Message);
                    return false;
                }
            }

            // The discard runs first so that `original` is read after the old controller has been
            // put back, which avoids wrapping a stale override inside a new one.
            DiscardStaleOverride(player);
            RuntimeAnimatorController original = animator.runtimeAnimatorController;
            AnimatorOverrideController replacement = null;

            try
            {
                replacement = new AnimatorOverrideController(original);
                var pairs = new List<KeyValuePair<AnimationClip, AnimationClip>>();
                // Captures every original clip of the controller with its current override; this
                // untouched list is the baseline that RestorePointClip reapplies.
                replacement.GetOverrides(pairs);

                state.Animator = animator;
                state.Original = original;
                state.Override = replacement;
                state.BaselineOverrides = pairs;
                if (!ApplyClip(state, clip, soulSwap))
                {
                    HaldorExpansionPlugin.Log?.LogWarning(
                        "[Facebreaker Animation] Could not find a point clip; the original instant cast is still available.");
                    DiscardStaleOverride(player);
                    return false;
                }

                // The animator is switched to the override only after a clip was applied, so a
                // failed install leaves the original controller in place.
                animator.runtimeAnimatorController = replacement;
                return true;
            }
            catch (Exception ex)
            {
                HaldorExpansionPlugin.Log?.LogWarning(
                    "[Facebreaker Animation] Override error: " + ex.Message);
                DiscardStaleOverride(player);
                return false;
            }
        }

        /// <summary>
        /// Cancels pending coroutines, puts back the saved controller if the animator still uses
        /// the override, destroys the override object, and resets every field. After that, a later
        /// install starts from scratch.
        /// </summary>
        private static void DiscardStaleOverride(Player player)
        {
            if (player == null || !Visuals.TryGetValue(player, out VisualState state))
            {
                return;
            }

            CancelPendingRestore(state);
            if (state.RemoteTimeout != null && HaldorExpansionPlugin.Instance != null)
            {
                HaldorExpansionPlugin.Instance.StopCoroutine(state.RemoteTimeout);
            }
            state.RemoteTimeout = null;

            if (state.Override != null)
            {
                if (state.Animator != null && state.Animator.runtimeAnimatorController == state.Override)
                {
                    state.Animator.runtimeAnimatorController = state.Original;
                }
                UnityEngine.Object.Destroy(state.Override);
            }

            state.Override = null;
            state.Original = null;
            state.Animator = null;
            state.BaselineOverrides = null;
            state.Replacements = null;
            state.ClipInjected = false;
            state.ActiveClip = null;
            state.SoulSwapActive = false;
        }

        /// <summary>
        /// Runs at most once per session; later calls only report whether the clip was found. The
        /// bundle stays in a static field so its clip can still be used.
        /// </summary>
        private static bool LoadClip()
        {
            if (attemptedLoad)
            {
                return castClip != null;
            }
            attemptedLoad = true;

            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(BundleResource))
                {
                    if (stream == null)
                    {
                        throw new FileNotFoundException(BundleResource);
                    }
                    using (var buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        bundle = AssetBundle.LoadFromMemory(buffer.ToArray());
                    }
                }

                if (bundle == null)
                {
                    throw new InvalidOperationException("Unity could not open the AssetBundle");
                }

                AnimationClip[] clips = bundle.LoadAllAssets<AnimationClip>();
                if (clips == null || clips.Length == 0)
                {
                    // Fallback used when LoadAllAssets returns no clips: loads the clips stored as
                    // sub-assets of the named model inside the bundle.
                    clips = bundle.LoadAssetWithSubAssets<AnimationClip>("assets/facebreaker.fbx");
                }
                if (clips != null)
                {
                    for (int i = 0; i < clips.Length; i++)
                    {
                        if (clips[i] != null && clips[i].name == AnimationName)
                        {
                            castClip = clips[i];
                            break;
                        }
                    }
                }

                if (castClip == null)
                {
                    throw new InvalidOperationException("Facebreaker AnimationClip was not found");
                }
                return true;
            }
            catch (Exception ex)
            {
                HaldorExpansionPlugin.Log?.LogWarning(
                    "[Facebreaker Animation] Loading failed; using the original instant cast: " + ex.Message);
                return false;
            }
        }
    }
}
