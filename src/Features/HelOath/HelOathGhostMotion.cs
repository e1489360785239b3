/*
 * Holds the distance, speed and timing constants for ghost movement, plus pure helpers that the
 * movement code calls each frame. Each helper takes the current speed or height and a frame time
 * and returns the next value, clamping negative frame times to zero. The helpers keep no state, so
 * the caller must carry the result into the next call.
 */
using System;

namespace HaldorExpansion.Features.HelOath
{
    internal static class HelOathGhostMotion
    {
        internal const float GuardianSpawnDistance = 4f;
        internal const float SpawnFallbackMinRadius = 3.2f;
        internal const float SpawnFallbackMaxRadius = 4.8f;
        internal const float EscortSide = 4.5f;
        internal const float EscortRear = 2.1f;
        internal const float PatrolMinRadius = 3.8f;
        internal const float PatrolMaxRadius = 8f;
        internal const float EscortHoldMinRadius = 3.6f;
        internal const float EscortHoldMaxRadius = 5.9f;
        internal const float EscortMoveThreshold = 0.55f;
        internal const float EscortRejoinDistance = 6.7f;
        internal const float EscortFollowReleaseSeconds = 0.65f;
        internal const float EscortLeadSeconds = 0.16f;
        internal const float EscortMaxLeadSpeed = 12f;
        internal const float EscortCatchUpDistance = 8f;
        internal const float EscortCatchUpMaxSpeed = 16f;
        internal const float EscortRecallDistance = 14f;
        internal const float EscortBlockedRecallSeconds = 1.5f;
        internal const float EscortBlockedRecallDistance = 7.5f;
        internal const int GuardianIndex = 0;
        internal const float GuardianTravelNear = 12f;
        internal const float GuardianTravelFar = 16f;
        internal const float GuardianCombatNear = 18f;
        internal const float GuardianCombatFar = 25f;
        internal const float RecallDistance = 33f;
        internal const float VerticalFloorGap = 2.8f;
        internal const float VerticalRecallDelay = 0.8f;
        internal const float LevelGroundTolerance = 1.35f;
        internal const float GuardianLevelTolerance = 2.1f;
        internal const float MinPatrolLeg = 3.5f;
        internal const float WalkSpeed = 1.8f;
        internal const float FollowSpeed = 14f;
        internal const float FollowAcceleration = 8f;
        internal const float FollowDeceleration = 8f;
        internal const float CombatHoldSeconds = 2.2f;
        internal const float Acceleration = 2.8f;
        internal const float Deceleration = 3.5f;
        internal const float StopSeconds = 0.8f;
        internal const float IdleMinSeconds = 1.5f;
        internal const float IdleMaxSeconds = 3.5f;
        internal const float GroundClearance = 0.1f;
        internal const float FootprintRadius = 0.28f;
        internal const float PatrolTurnDegrees = 240f;
        internal const float FollowTurnDegrees = 420f;
        internal const float AimTurnDegrees = 180f;
        internal const float ShotTurnDegrees = 1080f;
        internal const float ShotFacingDrawFraction = 0.3f;
        internal const float ShotFacingAfterFire = 0.18f;
        internal const float TurnBrakeFollow = 34f;
        internal const float TurnBrakeWalk = 8f;
        internal const float StopBrakeFollow = 40f;
        internal const float StopBrakeWalk = 10f;
        internal const float StopBeforeAimingSpeed = 0.2f;

        /// <summary>
        /// Maps facing alignment to a 0 to 1 speed scale. Alignment 0.15 or less gives 0, 1 gives
        /// 1, and 0.575 gives 0.5.
        /// </summary>
        internal static float FacingSpeedFactor(float alignment)
        {
            return Math.Max(0f, Math.Min(1f, (alignment - 0.15f) / 0.85f));
        }

        /// <summary>
        /// Moves speed toward a target that is zero when stopping and otherwise scaled by
        /// alignment. Braking is hardest when stopping, next hardest while turning (alignment below
        /// 0.8), and otherwise uses plain deceleration. Following uses the stronger rate in each
        /// case.
        /// </summary>
        internal static float FacingSpeed(float speed, float wantedSpeed, float alignment, float dt, bool following, bool stop)
        {
            dt = Math.Max(0f, dt);
            float turned = stop ? 0f
                : Math.Max(0f, wantedSpeed) * FacingSpeedFactor(alignment);
            float accelerate = following ? FollowAcceleration : Acceleration;
            float brake = stop
                ? (following ? StopBrakeFollow : StopBrakeWalk)
                : (alignment < 0.8f ? (following ? TurnBrakeFollow : TurnBrakeWalk)
                    : (following ? FollowDeceleration : Deceleration));
            // Speed rises or falls by at most one rate times dt and never overshoots the target.
            return speed < turned
                ? Math.Min(turned, speed + accelerate * dt)
                : Math.Max(turned, speed - brake * dt);
        }

        internal static float DesiredSpeed(float distance, float maximum)
        {
            distance = Math.Max(0f, distance);
            float brake = Acceleration;
            // Solves for the speed that decays to zero over the remaining distance. For 10 units,
            // √(2.8² + 2·3.5·10) − 2.8 ≈ 6.02, and 0 units gives 0.
            float stopDistance = (float)Math.Sqrt(brake * brake + 2f * Deceleration * distance) - brake;
            return Math.Min(maximum, stopDistance);
        }

        internal static float PursuitSpeed(float distance, float ownerAlongPath)
        {
            return PursuitSpeed(distance, ownerAlongPath, FollowSpeed);
        }

        internal static float PursuitSpeed(float distance, float ownerAlongPath, float maximum)
        {
            // The owner's speed along the path is added as lead, faded in over the first 0.6
            // units. At 0.3 units with the owner at 4, the lead is 2.
            float lead = Math.Max(0f, ownerAlongPath) * Math.Min(1f, Math.Max(0f, distance) / 0.6f);
            return Math.Min(maximum, lead + DesiredSpeed(distance, maximum));
        }

        /// <summary>
        /// Like FacingSpeed without the alignment term. If speed equals the target, it is returned
        /// as is.
        /// </summary>
        internal static float NextSpeed(float speed, float target, float dt, bool following = false)
        {
            if (speed < target) return Math.Min(target, speed + (following ? FollowAcceleration : Acceleration) * Math.Max(0f, dt));
            if (speed > target) return Math.Max(target, speed - (following ? FollowDeceleration : Deceleration) * Math.Max(0f, dt));
            return target;
        }

        internal static float GroundY(float current, float support, float dt)
        {
            // Height eases toward the support at rate 10 per second but never drops below it, so
            // rising happens at once. With dt 0.1, from 2 to a support of 1 it reaches about 1.37.
            return Math.Max(support, current + (support - current) * (1f - (float)Math.Exp(-10f * Math.Max(0f, dt))));
        }
    }
}
