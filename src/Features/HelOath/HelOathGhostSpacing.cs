/*
 * Tests whether a ghost's flat move keeps it clear of one peer by 2.5 units. Inside that radius,
 * only moves that do not head toward the peer and that end farther away pass. Outside it, the
 * closest point of the move segment must stay at least 2.5 units from the peer.
 */
using System;

namespace HaldorExpansion.Features.HelOath
{
    internal static class HelOathGhostSpacing
    {
        internal const float Minimum = 2.5f;
        internal const float Preferred = 3f;
        internal const float HeightTolerance = 1.5f;

        internal static bool CanMove(float x, float z, float nextX, float nextZ, float peerX, float peerZ)
        {
            float peerOffsetX = x - peerX;
            float peerOffsetZ = z - peerZ;
            float moveX = nextX - x;
            float moveZ = nextZ - z;
            float peerDistance = peerOffsetX * peerOffsetX + peerOffsetZ * peerOffsetZ;
            float movement = moveX * moveX + moveZ * moveZ;
            // A move shorter than 0.0001 units always passes, which also avoids dividing by zero
            // below.
            if (movement < 0.00000001f) return true;
            float along = peerOffsetX * moveX + peerOffsetZ * moveZ;
            // This is just under 2.5², so a ghost sitting exactly at 2.5 falls in the outside
            // branch.
            float minimumSquared = 6.24999f;

            if (peerDistance < minimumSquared)
                return along >= 0f && (peerOffsetX + moveX) * (peerOffsetX + moveX) +
                    (peerOffsetZ + moveZ) * (peerOffsetZ + moveZ) > peerDistance;

            // The closest point of the move segment to the peer is found by clamping t to 0–1. For
            // a move pointing away from the peer, t is 0 and the start position is tested.
            float t = Math.Max(0f, Math.Min(1f, -along / movement));
            float closestX = peerOffsetX + moveX * t;
            float closestZ = peerOffsetZ + moveZ * t;
            return closestX * closestX + closestZ * closestZ >= minimumSquared;
        }
    }
}
