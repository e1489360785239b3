/*
 * Scales an animator's speed by a multiplier while remembering the speed it started from. This way
 * repeated calls don't compound, and a multiplier of one restores the original speed.
 */
using System.Runtime.CompilerServices;

namespace HaldorExpansion.Combat
{
    internal static class AttackAnimationSpeedRuntime
    {
        private const float SpeedEpsilon = 0.0001f;
        /// <summary>
        /// Weak keys, so these entries don't keep destroyed animators alive.
        /// </summary>
        private static readonly ConditionalWeakTable<UnityEngine.Animator, AnimatorState> States =
            new ConditionalWeakTable<UnityEngine.Animator, AnimatorState>();

        internal static void Apply(UnityEngine.Animator animator, float multiplier)
        {
            var hasState = States.TryGetValue(animator, out var state);
            var currentSpeed = animator.speed;

            if (UnityEngine.Mathf.Abs(multiplier - 1f) <= SpeedEpsilon)
            {
                if (hasState)
                {
                    // The base speed is restored only if the speed is still the one set here; if
                    // something else changed it since, that change is kept.
                    if (UnityEngine.Mathf.Abs(currentSpeed - state.AppliedSpeed) <= SpeedEpsilon)
                    {
                        animator.speed = state.BaseSpeed;
                    }
                    States.Remove(animator);
                }
                return;
            }

            // Reuses the stored base while the speed set here is untouched; for example, with base
            // 1, ×1.5 gives 1.5 and then ×2 gives 2, not 3.
            var baseSpeed = hasState && UnityEngine.Mathf.Abs(currentSpeed - state.AppliedSpeed) <= SpeedEpsilon
                ? state.BaseSpeed
                : currentSpeed;
            var appliedSpeed = baseSpeed * multiplier;
            if (UnityEngine.Mathf.Abs(currentSpeed - appliedSpeed) > SpeedEpsilon)
            {
                animator.speed = appliedSpeed;
            }

            if (!hasState)
            {
                state = new AnimatorState();
                States.Add(animator, state);
            }

            state.BaseSpeed = baseSpeed;
            state.AppliedSpeed = appliedSpeed;
        }

        private sealed class AnimatorState
        {
            internal float BaseSpeed;
            internal float AppliedSpeed;
        }
    }
}
