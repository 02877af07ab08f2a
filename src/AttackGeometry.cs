/*
 * Stateless math for attack hit tests. It projects a point onto a segment, clips swept progress to
 * one segment, tests the band an expanding ring crosses, and checks an angle against a
 * counterclockwise arc.
 */
using System;

namespace Lorrato.MergedEnemyMod
{
    internal static class AttackGeometry
    {
        /// <summary>
        /// Returns the clamped fraction of the point on A–B closest to P, and 0 for a near-zero
        /// segment. Example: A=(0,0,0), B=(10,0,0), P=(4,3,0) gives 40/100 = 0.4.
        /// </summary>
        public static float ClosestFraction(float px, float py, float pz, float ax, float ay, float az, float bx, float by, float bz)
        {
            float dx = bx - ax, dy = by - ay, dz = bz - az;
            float lengthSq = dx * dx + dy * dy + dz * dz;
            if (lengthSq <= 0.000001f) return 0f;
            return Math.Max(0f, Math.Min(1f, ((px - ax) * dx + (py - ay) * dy + (pz - az) * dz) / lengthSq));
        }

        /// <summary>
        /// Clips the progress moved this frame to the local 0–1 range of the given segment index.
        /// Example: previous 1.3, current 2.4, segment 1 gives 0.3 to 1 and returns true.
        /// </summary>
        public static bool SweptSegment(float previous, float current, int segment, out float start, out float end)
        {
            start = Math.Max(0f, previous - segment);
            end = Math.Min(1f, current - segment);
            return current >= previous && start <= end && start <= 1f && end >= 0f;
        }

        public static bool ExpandingRingCrossed(float distance, float height, float previousRadius, float currentRadius, float halfWidth, float minimumHeight, float maximumHeight)
        {
            // The band runs from the previous radius to the current one, widened by halfWidth on
            // each side. Example: radii 2 to 2.5 with a half-width of 0.35 hits distances
            // 1.65–2.85.
            if (currentRadius < previousRadius || height < minimumHeight || height > maximumHeight) return false;
            halfWidth = Math.Max(0f, halfWidth);
            return distance >= Math.Max(0f, previousRadius - halfWidth) && distance <= currentRadius + halfWidth;
        }

        public static float NormalizeRadians(float angle)
        {
            const float Tau = (float)(Math.PI * 2.0);
            // C# % keeps the dividend's sign, so negative remainders are shifted up by one turn.
            angle %= Tau;
            return angle < 0f ? angle + Tau : angle;
        }

        public static bool AngleInPositiveSweep(float angle, float start, float end, float tolerance)
        {
            if (end < start) return false;
            const float Tau = (float)(Math.PI * 2.0);
            float width = end - start;
            tolerance = Math.Max(0f, tolerance);
            // An arc whose width plus both tolerances spans a full turn accepts every angle.
            if (width + tolerance * 2f >= Tau) return true;
            float offset = NormalizeRadians(angle - start);
            return offset <= width + tolerance || offset >= Tau - tolerance;
        }

        public static float SafeOrbitRadius(float participantDistance, float challengeRadius, float pocketRadius)
        {
            participantDistance = Math.Max(0f, participantDistance);
            challengeRadius = Math.Max(0.5f, challengeRadius);
            pocketRadius = Math.Max(0.1f, pocketRadius);
            // Example: challenge 6 and pocket 2 give a range of 1–5, so a distance of 7 returns 5.
            float minimum = Math.Max(0.5f, pocketRadius * 0.5f);
            float maximum = Math.Max(minimum, challengeRadius - pocketRadius * 0.5f);
            return Math.Max(minimum, Math.Min(maximum, participantDistance));
        }
    }
}
