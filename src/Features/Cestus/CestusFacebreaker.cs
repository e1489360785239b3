/*
 * Runs the local player's Facebreaker ability from repeated UpdateLocal calls. Holding the bound
 * key keeps a preview strip aimed along the flattened camera direction, and a confirmed release
 * hands that axis to Execute. Execute spends stamina and starts the cooldown, then either starts
 * CastRoutine, which pulls partway through the cast animation, or pulls at once when the animation
 * cannot begin. ResolvePull gathers enemies inside a strip centred on the player, sends one
 * network message per target and plays the shared clash effects when targets lie both ahead and
 * behind. All state is static and belongs to one current player, and Reset clears it.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HaldorExpansion.Features.Cestus
{
    internal static class CestusFacebreaker
    {
        /// <summary>
        /// The strip is centred on the player, so it reaches FullLength / 2 = 6 units ahead and
        /// behind along the axis, and Width / 2 = 1.5 units to each side; each target's radius
        /// widens both limits.
        /// </summary>
        internal const float FullLength = 12.0f;
        internal const float Width = 3.0f;
        internal const float FinalDistanceFromPlayer = 0.2f;
        internal const float PullDurationSeconds = 0.42f;
        internal const float PullMaxSpeed = 26.0f;
        internal const float PullSpeedBoost = 1.15f;
        internal const float PullBrakingAcceleration = 75.0f;
        internal const float PullStopTolerance = 0.15f;
        internal const float PullBodyClearance = 0.15f;
        internal const float ClashContactClearance = 0f;
        internal const float ClashReboundDistance = 0.5f;
        internal const float ClashReboundStopTolerance = 0.02f;
        internal const float ClashReboundDurationSeconds = 0.14f;
        internal const float ClashReboundSpeed = 5f;
        internal const float SlowFraction = 0.6f;
        internal const float SlowDurationSeconds = 4.0f;
        internal const float CooldownSeconds = 5.0f;
        internal const float StaminaCost = 20.0f;
        // Delay between the start of the cast and the pull.
        internal const float PullTriggerDelaySeconds = 0.54f;
        // Total length of the cast animation.
        internal const float CastAnimationDurationSeconds = 38f / 48f;
        // Additional yaw applied to the caster's facing during the cast.
        internal const float CastFacingOffsetDegrees = 90.0f;
        internal const bool EnableFacebreakerAnimation = true;
        // Enemies closer than this along the aim axis are not pulled.
        private const float MinimumSideDistance = 0.45f;

        /// <summary>
        /// The player that owns all the static state below; a different local player triggers Reset
        /// first.
        /// </summary>
        private static Player currentPlayer;
        /// <summary>
        /// Resolved once by reflection; if it is null, CanTakeInput always returns false and the
        /// ability can never be aimed.
        /// </summary>
        private static readonly MethodInfo TakeInputMethod =
            AccessTools.Method(typeof(Player), "TakeInput");
        private static bool aiming;
        private static Vector3 aimAxis = Vector3.forward;
        /// <summary>
        /// Measured in scaled game time (Time.time), while release confirmation uses unscaled time.
        /// </summary>
        private static float nextUseTime;
        private static CestusFacebreakerPreview preview;
        /// <summary>
        /// Reused between pulls, and cleared at the start and end of ResolvePull.
        /// </summary>
        private static readonly List<Candidate> Candidates = new List<Candidate>(12);
        /// <summary>
        /// A value of -1 means no release is pending; otherwise it is the unscaled time when the
        /// key was first seen up.
        /// </summary>
        private static float releaseCandidateAt = -1f;
        private static Coroutine castRoutine;
        private static bool casting;
        /// <summary>
        /// Computed once in Execute and reapplied by MaintainCastFacing for as long as the cast
        /// lasts.
        /// </summary>
        private static Quaternion castFacing = Quaternion.identity;

        /// <summary>
        /// Side is the signed distance along the aim axis: positive ahead of the player, negative
        /// behind.
        /// </summary>
        private sealed class Candidate
        {
            internal Character Target;
            internal float Side;
        }

        // Short grace period before an aim ends in activation, so that a
        // single missed key sample is never mistaken for a release.
        private const float ReleaseConfirmationSeconds = 0.06f;

        internal static bool IsCastLocked(Player player) =>
            casting && player != null && player == currentPlayer;

        internal static bool IsAiming(Player player) =>
            aiming && player != null && player == currentPlayer;

        /// <summary>
        /// True only while aiming with the key bound to the right mouse button.
        /// </summary>
        internal static bool OverridesVanillaBlock(Player player) =>
            IsAiming(player) && CestusInputRegistration.FacebreakerKeyConfig != null &&
            CestusInputRegistration.FacebreakerKeyConfig.Value == KeyCode.Mouse1;

        /// <summary>
        /// A caller that already knows the equip state can pass it in cestusEquipped; null makes
        /// the method query CestusEquipment itself.
        /// </summary>
        internal static void UpdateLocal(Player player, bool? cestusEquipped = null)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            if (currentPlayer != player)
            {
                Reset();
                currentPlayer = player;
            }

            // While a cast runs, CastRoutine owns the state until its finally block, so input is
            // ignored here.
            if (casting)
            {
                return;
            }

            // Any failed condition drops a current aim and its preview, without activating.
            if (player.IsDead() ||
                !(cestusEquipped ?? CestusEquipment.HasCestusEquipped(player)) ||
                CestusRuntime.IsCestusCasting(player) ||
                !CanTakeInput(player))
            {
                CancelAim();
                return;
            }

            if (CestusInputRegistration.FacebreakerButton == null ||
                CestusInputRegistration.FacebreakerKeyConfig == null ||
                CestusInputRegistration.FacebreakerKeyConfig.Value == KeyCode.None ||
                player.GetStamina() < StaminaCost)
            {
                CancelAim();
                return;
            }

            var key = CestusInputRegistration.FacebreakerKeyConfig.Value;
            // A new aim needs the cooldown to be over, no suppression and a fresh key press this
            // frame. An aim already in progress skips these checks.
            if (!aiming && (
                Time.time < nextUseTime ||
                Patches.AbilityInteractionPriority.ShouldSuppress(player) ||
                !ZInput.GetKeyDown(key, true)))
            {
                return;
            }

            if (ZInput.GetKey(key, true))
            {
                // Continuous native input pull-up. Without this Valheim can
                // interpret held Block as a right-click attack once the custom
                // secondary attack has been selected.
                ZInput.GetButton(CestusInputRegistration.FacebreakerButton.Name);

                // Any held frame clears a pending release, so a brief dropout in the key reading
                // is forgiven.
                releaseCandidateAt = -1f;
                aiming = true;
                // The axis follows the camera on every held frame, and release uses the axis from
                // the last held frame.
                aimAxis = CameraDirection(player);
                if (preview == null || !preview.IsValid)
                {
                    preview?.Dispose();
                    preview = new CestusFacebreakerPreview();
                }

                preview.Set(
                    player.transform.position,
                    aimAxis,
                    FullLength,
                    Width);
                return;
            }

            if (!aiming)
            {
                return;
            }

            // The first key-up frame only records the time. Example: key up at 10.00, a frame at
            // 10.03 still waits, and a frame at 10.07 activates.
            if (releaseCandidateAt < 0f)
            {
                releaseCandidateAt = Time.unscaledTime;
                return;
            }

            if (Time.unscaledTime - releaseCandidateAt < ReleaseConfirmationSeconds)
            {
                return;
            }

            // CancelAim runs first, so the preview is removed even if Execute then rejects the
            // activation.
            CancelAim();
            Execute(player, aimAxis);
        }

        private static void Execute(Player player, Vector3 axis)
        {
            // The guard is repeated here because conditions may have changed since the aim began.
            if (player == null || !CestusEquipment.HasCestusEquipped(player) ||
                player.IsDead() || casting || CestusRuntime.IsCestusCasting(player) ||
                player.GetStamina() < StaminaCost || Time.time < nextUseTime)
            {
                return;
            }

            // The axis is flattened and checked before any stamina is spent, so a degenerate axis
            // costs nothing.
            axis.y = 0;
            if (axis.sqrMagnitude < 0.01f)
            {
                return;
            }

            axis.Normalize();
            // Stamina and cooldown are paid before the path is chosen, so the animated cast and
            // the immediate pull cost the same.
            player.UseStamina(StaminaCost);
            nextUseTime = Time.time + CooldownSeconds;
            CestusFacebreakerAudio.StartCast(player);
            if (HaldorExpansionPlugin.Instance != null &&
                CestusFacebreakerAnimation.TryBegin(player))
            {
                // The caster faces along the axis, then turns a further 90 degrees about the
                // vertical.
                castFacing = Quaternion.LookRotation(axis, Vector3.up) *
                             Quaternion.Euler(0f, CastFacingOffsetDegrees, 0f);
                casting = true;
                // currentPlayer is set so that IsCastLocked and MaintainCastFacing match this
                // player.
                currentPlayer = player;
                MaintainCastFacing(player);
                CestusAbility.ClearHumanoidAttackState(player);
                CestusAbility.ClearHumanoidBlockState(player);
                CestusFacebreakerFx.StartCast(player, axis);
                castRoutine = HaldorExpansionPlugin.Instance.StartCoroutine(CastRoutine(player, axis));
                return;
            }

            // Without the plugin instance or the animation, the pull happens immediately and no
            // cast lock is set.
            ResolvePull(player, axis);
        }

        /// <summary>
        /// Overwrites the rotation with castFacing only for the local owning player while the cast
        /// runs.
        /// </summary>
        internal static void MaintainCastFacing(Player player)
        {
            if (!casting || player == null || player != Player.m_localPlayer ||
                player != currentPlayer || player.IsDead())
            {
                return;
            }

            player.transform.rotation = castFacing;
        }

        /// <summary>
        /// Waits 0.54 s, pulls, then waits the rest of the 38/48 ≈ 0.79 s animation (about 0.25 s).
        /// The finally block ends the animation and clears the lock, including when the player died
        /// and no pull happened.
        /// </summary>
        private static System.Collections.IEnumerator CastRoutine(Player player, Vector3 axis)
        {
            try
            {
                yield return new WaitForSeconds(PullTriggerDelaySeconds);
                if (player == null || player != Player.m_localPlayer || player.IsDead())
                {
                    yield break;
                }

                ResolvePull(player, axis);
                yield return new WaitForSeconds(Mathf.Max(
                    0f,
                    CastAnimationDurationSeconds - PullTriggerDelaySeconds));
            }
            finally
            {
                CestusFacebreakerAnimation.EndLocal(player);
                casting = false;
                castRoutine = null;
            }
        }

        private static void ResolvePull(Player player, Vector3 axis)
        {
            if (player == null || player.IsDead())
            {
                return;
            }

            // Horizontal perpendicular to the axis, used to measure lateral offset.
            Vector3 right = Vector3.Cross(Vector3.up, axis);
            Vector3 origin = player.transform.position;
            Candidates.Clear();

            var all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                var target = all[i];
                // Pulls any number of common enemies and leaves bosses untouched.
                if (target == null || target.IsDead() || target.IsPlayer() ||
                    target.IsBoss() || !BaseAI.IsEnemy(player, target))
                {
                    continue;
                }

                Vector3 delta = target.transform.position - origin;
                delta.y = 0f;
                float longitudinal = Vector3.Dot(delta, axis);
                float lateral = Vector3.Dot(delta, right);
                float radius = Mathf.Max(0f, target.GetRadius());
                // Example: a target 5 ahead, 1.7 to the side, radius 0.5 passes (5 ≤ 6.5, 1.7 ≤
                // 2.0, 5 ≥ 0.45) with Side 5.
                if (Mathf.Abs(longitudinal) > (FullLength / 2.0f) + radius ||
                    Mathf.Abs(lateral) > (Width / 2.0f) + radius ||
                    Mathf.Abs(longitudinal) < MinimumSideDistance)
                {
                    continue;
                }

                Candidates.Add(new Candidate { Target = target, Side = longitudinal });
            }

            bool hasPositive = false;
            bool hasNegative = false;
            for (int i = 0; i < Candidates.Count; i++)
            {
                // Side cannot be zero after the minimum-distance filter, so the else branch always
                // means behind.
                if (Candidates[i].Side > 0f)
                {
                    hasPositive = true;
                }
                else
                {
                    hasNegative = true;
                }

                if (hasPositive && hasNegative)
                {
                    break;
                }
            }

            // Split is true only when at least one target is ahead and at least one is behind.
            bool split = hasPositive && hasNegative;
            for (int i = 0; i < Candidates.Count; i++)
            {
                var candidate = Candidates[i];
                // Each target gets its own message, carrying whether it lies ahead and whether the
                // pull is split.
                CestusFacebreakerNetwork.Send(player, candidate.Target, origin, axis,
                    candidate.Side >= 0f, split);
            }

            // A split pair reads as one shared collision.
            if (split)
            {
                CestusFacebreakerAudio.SelectStagger(player);
                CestusFacebreakerFx.SelectClash(player);
            }
            Candidates.Clear();
        }

        /// <summary>
        /// Calls the player's TakeInput method by reflection; a non-bool result or any exception
        /// counts as false.
        /// </summary>
        private static bool CanTakeInput(Player player)
        {
            if (TakeInputMethod == null)
            {
                return false;
            }

            try
            {
                object value = TakeInputMethod.Invoke(player, null);
                return value is bool canTake && canTake;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Falls back to the player's forward when the camera looks almost straight up or down, and
        /// to world forward if that is flat too, so the result is always a horizontal unit vector.
        /// </summary>
        private static Vector3 CameraDirection(Player player)
        {
            Vector3 direction = Camera.main != null
                ? Camera.main.transform.forward
                : player.transform.forward;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f)
            {
                direction = player.transform.forward;
            }

            direction.y = 0f;
            return direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward;
        }

        /// <summary>
        /// Disposes the preview so it never outlives the aim.
        /// </summary>
        private static void CancelAim()
        {
            aiming = false;
            releaseCandidateAt = -1f;
            if (preview != null)
            {
                preview.Dispose();
                preview = null;
            }
        }

        /// <summary>
        /// Called from UpdateLocal before currentPlayer is replaced, so the animation and effects
        /// end on the previous player. It also clears the cooldown.
        /// </summary>
        internal static void Reset()
        {
            if (castRoutine != null && HaldorExpansionPlugin.Instance != null)
            {
                HaldorExpansionPlugin.Instance.StopCoroutine(castRoutine);
            }

            castRoutine = null;
            casting = false;
            CestusFacebreakerAnimation.EndLocal(currentPlayer);
            CestusFacebreakerFx.Cancel(currentPlayer);
            CancelAim();
            Candidates.Clear();
            currentPlayer = null;
            nextUseTime = 0f;
        }
    }
}
