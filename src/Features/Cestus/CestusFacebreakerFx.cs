/*
 * Plays the Facebreaker air-grab mist on the caster's client and mirrors it to nearby peers
 * through two RPCs per player. Register hooks both RPCs once per network view. StartCast and
 * SelectClash draw locally first and then broadcast, and the receiving handlers drop messages not
 * sent by the view's owner and skip the local player, so the caster never draws twice. A
 * per-player FxState holds at most one live CestusFacebreakerRibbonController, which a new start
 * replaces and Cancel destroys. The controller grows two ribbons out to full reach, pulls them
 * back over the pull window, can flash a ring pulse, and then destroys itself.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorExpansion.Features.Cestus
{
    /// <summary>
    /// Pressure-mist presentation for the Facebreaker air grab.
    ///
    /// The result is deliberately non-blocking: two ribbons grow out to the grab's
    /// reach, pull back, then simply disappear. No object remains in play.
    /// </summary>
    internal static class CestusFacebreakerFx
    {
        /// <summary>
        /// The start message carries the cast axis as a Vector3, which peers check before drawing.
        /// </summary>
        private const string StartRpc = "valrator_he_cestus_facebreaker_fx_start_v1";
        /// <summary>
        /// World-unit radius around the local player; only remote casts are culled by it.
        /// </summary>
        private const float MaxViewDistance = 50f;
        /// <summary>
        /// The clash message carries an int cue, and handlers ignore every value except 1.
        /// </summary>
        private const string ClashRpc = "valrator_he_cestus_facebreaker_fx_clash_v1";
        internal const bool Enabled = true;
        /// <summary>
        /// Ribbons keep their starting reach and zero opacity for this long after the cast, then
        /// open over OpenDurationSeconds.
        /// </summary>
        internal const float StartDelaySeconds = 0.07f;
        internal const float OpenDurationSeconds = 0.36f;
        internal const float MaximumReach = 5.6f;
        internal const float RibbonHeight = 1.3f;
        internal const float HazeWidth = 0.76f;
        internal const float CoreWidth = 0.18f;
        internal const float HazeOpacity = 0.22f;
        internal const float CoreOpacity = 0.62f;
        /// <summary>
        /// Length of the clash ring after the pull ends; it also lengthens how long each controller
        /// lives.
        /// </summary>
        internal const float ClashPulseDurationSeconds = 0.16f;
        /// <summary>
        /// Read by reflection, so it is null if Character has no such field; View then returns null
        /// and nothing is registered or broadcast.
        /// </summary>
        private static readonly FieldInfo CharacterView =
            AccessTools.Field(typeof(Character), "m_nview");

        /// <summary>
        /// An entry means both RPCs are already registered on that view, which stops a second
        /// Register from adding duplicate handlers; weak keys let destroyed views drop out.
        /// </summary>
        private static readonly ConditionalWeakTable<ZNetView, object> Registered =
            new ConditionalWeakTable<ZNetView, object>();

        /// <summary>
        /// Weakly keyed by player, so a removed player's state can be collected without explicit
        /// cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, FxState> Active =
            new ConditionalWeakTable<Player, FxState>();

        /// <summary>
        /// False in batch mode or with a null graphics device, so headless processes never create
        /// the ribbon GameObjects.
        /// </summary>
        private static bool CanRender =>
            !Application.isBatchMode &&
            SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        private static ZNetView View(Player player)
        {
            return player == null || CharacterView == null
                ? null
                : CharacterView.GetValue(player) as ZNetView;
        }

        /// <summary>
        /// Only Player characters are handled, and a view that is not supplied is found by
        /// reflection. The handlers capture this player and view, so incoming messages always drive
        /// the visuals of the player the view was registered for.
        /// </summary>
        internal static void Register(Character character, ZNetView view = null)
        {
            if (!(character is Player player))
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

            view.Register<Vector3>(
                StartRpc,
                (sender, axis) =>
                {
                    // The owner check rejects messages from any peer other than the view's ZDO
                    // owner; the local-player check drops the echo of the caster's own broadcast,
                    // since StartCast has already drawn it.
                    if (!ValidSender(view, sender) || player == Player.m_localPlayer)
                    {
                        return;
                    }
                    // Only finite axes with squared length from 0.25 to 4 (length 0.5 to 2) are
                    // drawn; (1,0,0) passes, while (0.3,0,0) with squared length 0.09 is dropped.
                    if (!IsFinite(axis) || axis.sqrMagnitude < 0.25f || axis.sqrMagnitude > 4f)
                    {
                        return;
                    }
                    BeginVisual(player, axis, false);
                });
            view.Register<int>(
                ClashRpc,
                (sender, cue) =>
                {
                    // The same owner and echo checks apply here.
                    if (!ValidSender(view, sender) || player == Player.m_localPlayer || cue != 1)
                    {
                        return;
                    }
                    MarkClashVisual(player);
                });
            // Marked only after both handlers are in place.
            Registered.Add(view, new object());
        }

        /// <summary>
        /// True only when the sender is the current owner of the view's ZDO; an invalid view or a
        /// missing ZDO fails the check.
        /// </summary>
        private static bool ValidSender(ZNetView view, long sender)
        {
            return view != null && view.IsValid() && view.GetZDO() != null &&
                   view.GetZDO().GetOwner() == sender;
        }

        private static bool IsFinite(Vector3 direction)
        {
            // A NaN or infinite component in any axis fails.
            return !float.IsNaN(direction.x) && !float.IsInfinity(direction.x) &&
                   !float.IsNaN(direction.y) && !float.IsInfinity(direction.y) &&
                   !float.IsNaN(direction.z) && !float.IsInfinity(direction.z);
        }

        /// <summary>
        /// Only a living local player can start. The visual is drawn with local set to true, so the
        /// distance cull is skipped, and the same unchecked axis is then broadcast; the range check
        /// on the axis runs only on receiving peers.
        /// </summary>
        internal static void StartCast(Player caster, Vector3 axis)
        {
            if (caster == null || caster != Player.m_localPlayer || caster.IsDead())
            {
                return;
            }
            BeginVisual(caster, axis, true);
            ZNetView view = View(caster);
            if (view != null && view.IsValid())
            {
                view.InvokeRPC(ZNetView.Everybody, StartRpc, axis);
            }
        }

        /// <summary>
        /// The clash flag is set on the caster's current ribbon before cue 1 is broadcast; if no
        /// ribbon is active the local flag is dropped, but the message is still sent.
        /// </summary>
        internal static void SelectClash(Player caster)
        {
            if (caster == null || caster != Player.m_localPlayer || caster.IsDead())
            {
                return;
            }
            MarkClashVisual(caster);
            ZNetView view = View(caster);
            if (view != null && view.IsValid())
            {
                view.InvokeRPC(ZNetView.Everybody, ClashRpc, 1);
            }
        }

        internal static void Cancel(Player player)
        {
            // Clearing the reference also stops MarkClashVisual from reaching the destroyed
            // controller.
            if (player != null && Active.TryGetValue(player, out FxState state) &&
                state.Current != null)
            {
                UnityEngine.Object.Destroy(state.Current.gameObject);
                state.Current = null;
            }
        }

        /// <summary>
        /// Holds the current controller in a reference type, so the weak table's value can be
        /// swapped in place without re-adding the key.
        /// </summary>
        private sealed class FxState
        {
            internal CestusFacebreakerRibbonController Current;
        }

        private static void BeginVisual(Player player, Vector3 axis, bool local)
        {
            if (!CanRender || player == null || player.IsDead())
            {
                return;
            }
            // Remote casts farther than MaxViewDistance from the local player are skipped; with no
            // local player the distance check is bypassed.
            if (!local && Player.m_localPlayer != null &&
                Vector3.Distance(Player.m_localPlayer.transform.position,
                    player.transform.position) > MaxViewDistance)
            {
                return;
            }
            try
            {
                // A running controller for this player is destroyed before the new one is made, so
                // a recast restarts the effect instead of stacking two.
                FxState state = Active.GetValue(player, _ => new FxState());
                if (state.Current != null)
                {
                    UnityEngine.Object.Destroy(state.Current.gameObject);
                }
                CestusFacebreakerRibbonController controller =
                    new GameObject("HE_Facebreaker_AirGrab_LocalVFX")
                        .AddComponent<CestusFacebreakerRibbonController>();
                state.Current = controller;
                controller.Initialize(player, axis);
            }
            catch (Exception error)
            {
                // Only the exception message is logged, as a warning.
                HaldorExpansionPlugin.Log?.LogWarning("[Facebreaker FX] " + error.Message);
            }
        }

        private static void MarkClashVisual(Player player)
        {
            // This only sets a flag; the ring appears only if the controller is still alive when
            // elapsed time reaches PullEnd.
            if (!CanRender || player == null || !Active.TryGetValue(player, out FxState state) ||
                state.Current == null)
            {
                return;
            }
            state.Current.MarkClash();
        }
    }

    /// <summary>
    /// One controller per cast. It rebuilds four ribbon LineRenderers and an optional ring from the
    /// time since Initialize, and destroys its own GameObject when the effect ends or the caster is
    /// gone.
    /// </summary>
    internal sealed class CestusFacebreakerRibbonController : MonoBehaviour
    {
        /// <summary>
        /// Ribbons use 15 points each; the clash ring uses 28 points spaced evenly around a circle.
        /// </summary>
        private const int RibbonPoints = 15;
        private const int PulsePoints = 28;

        /// <summary>
        /// Index 0 is the left side and 1 the right; the haze is wide and faint, the core narrow
        /// and brighter.
        /// </summary>
        private readonly LineRenderer[] haze = new LineRenderer[2];
        private readonly LineRenderer[] core = new LineRenderer[2];
        private LineRenderer pulse;
        private Player caster;
        private Vector3 axis;
        private float startedAt;
        private bool clash;
        private bool initialized;
        /// <summary>
        /// The opening phase lasts until PullStart whether or not it has reached full reach, and
        /// the pull phase spans PullStart to PullEnd.
        /// </summary>
        private static float PullStart => CestusFacebreaker.PullTriggerDelaySeconds;
        private static float PullEnd => CestusFacebreaker.PullTriggerDelaySeconds + CestusFacebreaker.PullDurationSeconds;

        internal void Initialize(Player player, Vector3 lockedAxis)
        {
            caster = player;
            axis = lockedAxis;
            axis.y = 0f;
            // A near-vertical axis, with a horizontal part shorter than 0.1, falls back to the
            // caster's facing; y is zeroed again because that facing can tilt.
            if (axis.sqrMagnitude < 0.01f)
            {
                axis = player.transform.forward;
            }
            axis.y = 0f;
            axis.Normalize();
            startedAt = Time.time;
            for (int side = 0; side < 2; side++)
            {
                haze[side] = MakeRibbon("Haze", side, CestusFacebreakerFx.HazeWidth);
                core[side] = MakeRibbon("Core", side, CestusFacebreakerFx.CoreWidth);
            }
            // The ring starts hidden and fully transparent, and only UpdateGeometry shows it
            // during the clash window.
            pulse = Features.HelOath.HelOathTouchEffects.SmoothLine(transform, 0.13f, PulsePoints, true);
            pulse.name = "Facebreaker_ClashPressurePulse";
            pulse.enabled = false;
            pulse.startColor = new Color(0.96f, 0.95f, 0.92f, 0f);
            pulse.endColor = pulse.startColor;
            // LateUpdate does nothing until this is set. The first UpdateGeometry runs straight
            // away so the ribbons have a pose on the frame they are created.
            initialized = true;
            UpdateGeometry(0f);
        }

        internal void MarkClash() { clash = true; }

        private LineRenderer MakeRibbon(string name, int side, float width)
        {
            LineRenderer line = Features.HelOath.HelOathTouchEffects.SmoothLine(transform, width, RibbonPoints, false);
            line.name = "Facebreaker_" + name + (side == 0 ? "_Left" : "_Right");
            // Each ribbon is 8% of its width at the root, full width by 60% of its length, and
            // tapers to 1% at the tip.
            line.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.08f), new Keyframe(0.15f, 0.75f),
                new Keyframe(0.6f, 1f), new Keyframe(1f, 0.01f));
            return line;
        }

        /// <summary>
        /// Runs after all Update calls, so the ribbons follow the caster's final position for the
        /// frame. The object is destroyed 0.08 s after the clash window closes, at PullEnd +
        /// ClashPulseDurationSeconds + 0.08.
        /// </summary>
        private void LateUpdate()
        {
            if (!initialized)
            {
                return;
            }
            if (caster == null || caster.IsDead())
            {
                Destroy(gameObject);
                return;
            }
            float elapsed = Time.time - startedAt;
            if (elapsed > PullEnd + CestusFacebreakerFx.ClashPulseDurationSeconds + 0.08f)
            {
                Destroy(gameObject);
                return;
            }
            UpdateGeometry(elapsed);
        }

        private void UpdateGeometry(float elapsed)
        {
            // The effect sits RibbonHeight above the caster's feet and turns to face the locked
            // axis, so it follows the caster's movement but not changes in facing.
            transform.position = caster.transform.position + Vector3.up * CestusFacebreakerFx.RibbonHeight;
            transform.rotation = Quaternion.LookRotation(axis, Vector3.up);
            float extent;
            float alpha;
            // Opening phase example: at elapsed 0.25, t = (0.25 - 0.07) / 0.36 = 0.5, SmoothStep
            // gives 0.5, and extent = 0.55 + 0.5 × 5.05 = 3.075; alpha = 0.18 / 0.11, clamped to
            // 1.
            if (elapsed < PullStart)
            {
                float t = Mathf.Clamp01(
                    (elapsed - CestusFacebreakerFx.StartDelaySeconds) /
                    CestusFacebreakerFx.OpenDurationSeconds);
                extent = Mathf.Lerp(0.55f,
                    CestusFacebreakerFx.MaximumReach,
                    Mathf.SmoothStep(0f, 1f, t));
                alpha = Mathf.Clamp01(
                    (elapsed - CestusFacebreakerFx.StartDelaySeconds) / 0.11f);
            }
            else
            {
                // Pull phase: reach shrinks back to 0.55, and alpha fades only over the last 30%
                // of the pull; at t = 0.85, (0.85 - 0.7) / 0.3 = 0.5, giving alpha 0.5.
                float t = Mathf.Clamp01((elapsed - PullStart) / CestusFacebreaker.PullDurationSeconds);
                extent = Mathf.Lerp(CestusFacebreakerFx.MaximumReach, 0.55f,
                    Mathf.SmoothStep(0f, 1f, t));
                alpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.7f) / 0.3f));
            }
            // From PullEnd onward the ribbons are fully transparent but still updated, while only
            // the ring may show.
            if (elapsed >= PullEnd)
            {
                alpha = 0f;
            }

            for (int side = 0; side < 2; side++)
            {
                // The sign flips the along and across offsets together, so the side 1 ribbon is
                // the side 0 ribbon turned half a turn about the vertical axis.
                float lateralSign = side == 0 ? -1f : 1f;
                LineRenderer currentHaze = haze[side];
                LineRenderer currentCore = core[side];
                currentHaze.startColor = new Color(
                    0.82f, 0.88f, 0.89f,
                    CestusFacebreakerFx.HazeOpacity * alpha);
                currentHaze.endColor = new Color(0.82f, 0.88f, 0.89f,
                    CestusFacebreakerFx.HazeOpacity * alpha * 0.6f);
                currentCore.startColor = new Color(0.94f, 0.96f, 0.95f,
                    CestusFacebreakerFx.CoreOpacity * alpha);
                currentCore.endColor = new Color(0.94f, 0.96f, 0.95f,
                    CestusFacebreakerFx.CoreOpacity * alpha * 0.7f);
                for (int point = 0; point < RibbonPoints; point++)
                {
                    // With 15 points, t runs in steps of 1/14. The bulge peaks at the middle
                    // point, t = 0.5, where across is 0.08 + 0.34 = 0.42 and upward is 0.18 +
                    // 0.045 = 0.225.
                    float t = point / (float)(RibbonPoints - 1);
                    float bulge = Mathf.Sin(Mathf.PI * t);
                    float forward = lateralSign * Mathf.Lerp(0.40f, extent, t);
                    float across = lateralSign * 0.08f +
                                   lateralSign * 0.34f * bulge;
                    float upward = 0.18f * bulge + 0.09f * t;
                    currentHaze.SetPosition(point, new Vector3(across, upward, forward));
                    // The core runs 13% farther out and 0.055 higher than the haze at each point,
                    // so the two strands stay visibly apart.
                    currentCore.SetPosition(point,
                        new Vector3(across * 1.13f, upward + 0.055f, forward));
                }
            }

            // The ring shows only when the clash flag is set and elapsed time is in the
            // ClashPulseDurationSeconds window after PullEnd. Halfway through, radius = 0.25 + 0.5
            // × 0.87 = 0.685 and alpha = 0.27.
            if (clash && elapsed >= PullEnd &&
                elapsed < PullEnd + CestusFacebreakerFx.ClashPulseDurationSeconds)
            {
                pulse.enabled = true;
                float pulseT = Mathf.Clamp01(
                    (elapsed - PullEnd) / CestusFacebreakerFx.ClashPulseDurationSeconds);
                float radius = Mathf.Lerp(0.25f, 1.12f,
                    Mathf.SmoothStep(0f, 1f, pulseT));
                float pulseAlpha = 0.54f * (1f - Mathf.SmoothStep(0f, 1f, pulseT));
                pulse.startColor = new Color(0.94f, 0.94f, 0.88f, pulseAlpha);
                pulse.endColor = pulse.startColor;
                // Each step is 2π/28 radians, and the ring sits 0.11 below the ribbon height.
                const float step = Mathf.PI * 2f / PulsePoints;
                for (int point = 0; point < PulsePoints; point++)
                {
                    float angle = point * step;
                    pulse.SetPosition(point, new Vector3(
                        Mathf.Cos(angle) * radius, -0.11f, Mathf.Sin(angle) * radius));
                }
            }
            else
            {
                pulse.enabled = false;
            }
        }
    }
}
