/*
 * Carries a pull request from the attacking client to whichever client owns the target, checks it
 * there, and then steers the target's rigidbody on every physics step. Send packs the caster ID,
 * origin, axis, side and clash flag and invokes the RPC on the target's view. Receive, bound once
 * per view by Register, validates the request and fills a per-character PullState.
 * AfterCharacterFixedUpdate must run after each character fixed update: it moves the body toward
 * the caster until 0.42 s, then either stops and slows it or, for a clash, staggers it and pushes
 * it back until 0.56 s.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HaldorExpansion.Features.Cestus
{
    internal static class CestusFacebreakerNetwork
    {
        private const string PullRpc = "valrator_he_cestus_facebreaker_pull_v1";
        private const float MaxTargetHeightDifference = 4.5f;
        /// <summary>
        /// Reads the private m_nview field by reflection; if the field is not found, GetView
        /// returns null and every path quietly does nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo CharacterView =
            HarmonyLib.AccessTools.Field(typeof(Character), "m_nview");
        /// <summary>
        /// Weak keys let a destroyed character's pull state be collected with it.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, PullState> PullStates = new();
        /// <summary>
        /// Records views already bound to the RPC, so repeated Register calls never add a second
        /// handler.
        /// </summary>
        private static readonly ConditionalWeakTable<ZNetView, object> RegisteredViews = new();

        private static ZNetView GetView(Character character)
        {
            return character != null && CharacterView != null
                ? CharacterView.GetValue(character) as ZNetView
                : null;
        }

        internal static void Register(Character character, ZNetView view = null)
        {
            if (character == null) return;
            if (view == null) view = GetView(character);
            // The handler's lambda captures this character, so the view is tied to it for the rest
            // of its life.
            if (view == null || !view.IsValid() || RegisteredViews.TryGetValue(view, out _)) return;
            view.Register<ZPackage>(PullRpc,
                (sender, payload) => Receive(character, view, sender, payload));
            RegisteredViews.Add(view, new object());
        }

        internal static void Send(Player caster, Character target, Vector3 origin, Vector3 axis,
            bool frontSide, bool clash)
        {
            ZNetView view = GetView(target);
            if (view == null || !view.IsValid()) return;
            ZPackage payload = new();
            payload.Write(caster.GetPlayerID());
            payload.Write(origin);
            payload.Write(axis);
            payload.Write(frontSide);
            payload.Write(clash);
            view.InvokeRPC(PullRpc, payload);
        }

        private static void Receive(Character target, ZNetView view, long sender, ZPackage payload)
        {
            // Only the owning client moves the body; players, bosses, dead, teleporting and
            // cutscene targets are never pulled.
            if (target == null || payload == null || view == null || !view.IsOwner() || target.IsDead() ||
                target.IsPlayer() || target.IsBoss() || target.IsTeleporting() || target.InCutscene())
                return;
            try
            {
                // Reads must follow the exact order Send writes them in.
                long casterId = payload.ReadLong();
                Vector3 origin = payload.ReadVector3();
                Vector3 axis = payload.ReadVector3();
                bool frontSide = payload.ReadBool();
                bool clash = payload.ReadBool();
                Player caster = Player.GetPlayer(casterId);
                ZNetView casterView = GetView(caster);
                // The sender must own the caster's ZDO, so a client cannot act under another
                // player's ID, and the caster must count as an enemy of the target.
                if (caster == null || caster.IsDead() || casterView == null || !casterView.IsValid() ||
                    casterView.GetZDO() == null || casterView.GetZDO().GetOwner() != sender ||
                    !BaseAI.IsEnemy(caster, target)) return;
                if (Vector3.Distance(caster.transform.position, origin) > 2f ||
                    Mathf.Abs(target.transform.position.y - origin.y) > MaxTargetHeightDifference)
                    return;

                axis.y = 0f;
                // Rejects a zero or badly scaled axis after flattening, before it is normalized.
                if (axis.sqrMagnitude is < 0.5f or > 1.5f) return;
                axis.Normalize();
                Vector3 offset = target.transform.position - origin;
                offset.y = 0f;
                // sideOffset runs along the axis and lateralOffset across it. With target radius
                // 0.5, margin is 1.5, so the target may be 7.5 units along and 3.0 across, and its
                // sign must match frontSide; exactly zero counts as the back side.
                float sideOffset = Vector3.Dot(offset, axis);
                float lateralOffset = Mathf.Abs(Vector3.Dot(offset,
                    Vector3.Cross(Vector3.up, axis)));
                float margin = Mathf.Max(0f, target.GetRadius()) + 1f;
                if (Mathf.Abs(sideOffset) > CestusFacebreaker.FullLength / 2f + margin || lateralOffset > CestusFacebreaker.Width / 2f + margin ||
                    sideOffset > 0f != frontSide) return;
                Rigidbody body = target.GetComponent<Rigidbody>();
                if (body == null || body.isKinematic) return;
                PullState state = PullStates.GetValue(target, _ => new PullState());
                // Per-target cooldown: a second pull within 0.30 s is dropped and leaves the
                // running pull untouched.
                if (Time.time - state.LastPullAt < 0.30f) return;
                state.LastPullAt = Time.time;
                state.StartedAtFixedTime = Time.fixedTime;
                state.Body = body;
                state.View = view;
                state.StartPosition = body.position;
                state.Axis = axis;
                state.Clash = clash;
                Vector3 targetOffset = body.position - origin;
                targetOffset.y = 0f;
                float currentDistance = targetOffset.magnitude;
                float standoff = clash ? CestusFacebreaker.ClashContactClearance : CestusFacebreaker.PullBodyClearance;
                // Example: caster radius 0.5, target radius 0.6, no clash, so standoff 0.15 gives
                // a stop distance of 1.25; a target 5 units away gets PullDistance 3.75.
                float stopDistance = Mathf.Max(CestusFacebreaker.FinalDistanceFromPlayer, Mathf.Max(0f, caster.GetRadius()) +
                    Mathf.Max(0f, target.GetRadius()) + standoff);
                // A target sitting on the origin gets no pull direction, and its rebound falls
                // back to the axis signed by frontSide.
                state.PullDirection = currentDistance > 0.001f ? -targetOffset / currentDistance : Vector3.zero;
                state.PullDistance = Mathf.Max(0f, currentDistance - stopDistance);
                state.ReachedStop = state.PullDistance <= CestusFacebreaker.PullStopTolerance;
                state.ReboundDirection = currentDistance > 0.001f
                    ? targetOffset / currentDistance : axis * (frontSide ? 1f : -1f);
                state.ReboundStarted = false;
                state.ReboundReachedStop = false;
                state.Active = true;
            }
            catch (System.Exception ex)
            {
                // A short or malformed payload throws while being read; it is logged and no pull
                // starts.
                HaldorExpansionPlugin.Log?.LogWarning("[Cestus Facebreaker] Pull RPC rejected: " + ex.Message);
            }
        }

        internal static void AfterCharacterFixedUpdate(Character target)
        {
            // Called every physics step; does nothing unless a pull is active for this target.
            if (target == null || !PullStates.TryGetValue(target, out PullState state) || !state.Active) return;
            Rigidbody body = state.Body;
            ZNetView view = state.View;
            // Losing ownership, the body or the view ends the pull without applying the slow.
            if (target.IsDead() || body == null || body.isKinematic || view == null || !view.IsValid() ||
                !view.IsOwner())
            {
                state.Active = false;
                return;
            }
            float elapsed = Time.fixedTime - state.StartedAtFixedTime;
            if (elapsed >= CestusFacebreaker.PullDurationSeconds)
            {
                if (!state.Clash)
                {
                    FinishPull(target, body, state);
                    return;
                }
                // The first rebound step records its start point and applies the slow and stagger
                // exactly once.
                if (!state.ReboundStarted)
                {
                    state.ReboundStarted = true;
                    state.ReboundStartPosition = body.position;
                    CestusFacebreakerSlow.Apply(target);
                    target.Stagger(state.ReboundDirection);
                }
                if (elapsed >= CestusFacebreaker.PullDurationSeconds + CestusFacebreaker.ClashReboundDurationSeconds)
                {
                    FinishPull(target, body, state);
                    return;
                }
                if (state.ReboundReachedStop)
                {
                    StopHorizontal(body);
                    return;
                }
                // Progress is measured along the rebound direction, and the push stops after 0.50
                // units.
                Vector3 reboundOffset = body.position - state.ReboundStartPosition;
                reboundOffset.y = 0f;
                float movedReflection = Vector3.Dot(reboundOffset, state.ReboundDirection);
                float reflectionRemaining = CestusFacebreaker.ClashReboundDistance - movedReflection;
                if (reflectionRemaining <= CestusFacebreaker.ClashReboundStopTolerance)
                {
                    state.ReboundReachedStop = true;
                    StopHorizontal(body);
                    return;
                }
                // Example: 0.3 units left with a 0.02 s step gives 15, capped to 5; the
                // remaining/dt term keeps the last step from overshooting.
                float reflectionSpeed = Mathf.Min(CestusFacebreaker.ClashReboundSpeed,
                    reflectionRemaining / Mathf.Max(0.01f, Time.fixedDeltaTime));
                Vector3 reflectVelocity = state.ReboundDirection * reflectionSpeed;
                Vector3 velocity = body.linearVelocity;
                body.linearVelocity = new Vector3(reflectVelocity.x, velocity.y, reflectVelocity.z);
                return;
            }

            // Once the stop is reached, the body is held horizontally until the 0.42 s mark.
            if (state.ReachedStop)
            {
                Vector3 velocity = body.linearVelocity;
                body.linearVelocity = new Vector3(0f, velocity.y, 0f);
                return;
            }

            Vector3 offset = body.position - state.StartPosition;
            offset.y = 0f;
            float moved = Vector3.Dot(offset, state.PullDirection);
            float remaining = state.PullDistance - moved;
            if (remaining <= CestusFacebreaker.PullStopTolerance)
            {
                state.ReachedStop = true;
                Vector3 velocity = body.linearVelocity;
                body.linearVelocity = new Vector3(0f, velocity.y, 0f);
                return;
            }

            // Example: remaining 3.75 at elapsed 0 with dt 0.02 gives shaped 3.75 / 0.42 × 1.15 ≈
            // 10.3, timeless √562.5 ≈ 23.7 and per-step 187.5, so the pull speed is 10.3. As
            // remaining shrinks, the square-root term slows the body near the stop.
            float timeRemaining = Mathf.Max(Time.fixedDeltaTime, CestusFacebreaker.PullDurationSeconds - elapsed);
            float shapedSpeed = remaining / timeRemaining * CestusFacebreaker.PullSpeedBoost;
            float timelessSpeed = Mathf.Sqrt(2f * CestusFacebreaker.PullBrakingAcceleration * Mathf.Max(0f, remaining));
            float pullSpeed = Mathf.Min(Mathf.Min(CestusFacebreaker.PullMaxSpeed, shapedSpeed),
                Mathf.Min(timelessSpeed, remaining / Mathf.Max(0.01f, Time.fixedDeltaTime)));
            Vector3 current = body.linearVelocity;
            Vector3 pull = state.PullDirection * pullSpeed;
            // Vertical velocity is kept, so gravity and jumps still act during the pull.
            body.linearVelocity = new Vector3(pull.x, current.y, pull.z);
        }

        private static void StopHorizontal(Rigidbody body)
        {
            Vector3 velocity = body.linearVelocity;
            body.linearVelocity = new Vector3(0f, velocity.y, 0f);
        }

        /// <summary>
        /// The clash path already applied the slow when its rebound began, so only the plain pull
        /// applies it here.
        /// </summary>
        private static void FinishPull(Character target, Rigidbody body, PullState state)
        {
            state.Active = false;
            StopHorizontal(body);
            if (!state.Clash) CestusFacebreakerSlow.Apply(target);
        }

        private sealed class PullState
        {
            internal bool Active;
            /// <summary>
            /// Starts far in the past so the first pull always passes the cooldown.
            /// </summary>
            internal float LastPullAt = -100f;
            internal float StartedAtFixedTime;
            internal Rigidbody Body;
            internal ZNetView View;
            internal Vector3 Axis;
            internal Vector3 StartPosition;
            internal Vector3 PullDirection;
            internal float PullDistance;
            internal bool Clash;
            internal bool ReachedStop;
            internal Vector3 ReboundDirection;
            internal Vector3 ReboundStartPosition;
            internal bool ReboundStarted;
            internal bool ReboundReachedStop;
        }
    }
}
