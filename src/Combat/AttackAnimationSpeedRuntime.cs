/*
 * Scales an animator's speed by a multiplier and keeps, per animator in a weak table, the base
 * speed and the speed it set, so repeated calls don't compound: base 1 at 1.5 stays 1.5, not 2.25.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
namespace HaldorExpansion.Combat {/// <summary>Applies visual animation scaling without modifying damage keyframes.</summary>
/// <summary>
/// If other code changed the speed since the last call, that speed becomes the new base. Multiplier
/// 1 restores the base only when the speed is untouched, then forgets the animator.
/// </summary>
internal static class AttackAnimationSpeedRuntime { private const float SpeedEpsilon=.0001f; internal static void Apply(Animator animator,float multiplier){AnimatorState state;bool known=States.TryGetValue(animator,out state);float current=animator.speed;if(Mathf.Abs(multiplier-1)<=SpeedEpsilon){if(known){if(Mathf.Abs(current-state.AppliedSpeed)<=SpeedEpsilon)animator.speed=state.BaseSpeed;States.Remove(animator);}return;}float baseSpeed=known&&Mathf.Abs(current-state.AppliedSpeed)<=SpeedEpsilon?state.BaseSpeed:current,target=baseSpeed*multiplier;if(Mathf.Abs(current-target)>SpeedEpsilon)animator.speed=target;if(!known){state=new AnimatorState();States.Add(animator,state);}state.BaseSpeed=baseSpeed;state.AppliedSpeed=target;}

    private sealed class AnimatorState { internal float BaseSpeed; internal float AppliedSpeed; }
    private static readonly ConditionalWeakTable<Animator, AnimatorState> States = new ConditionalWeakTable<Animator, AnimatorState>();
}
}
