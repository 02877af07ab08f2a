/*
 * Shared timing helpers for hazards: clipping a frame's time to an active window, an exposure
 * meter that fires and resets, and a scheduler for at most two cuts.
 */
using System;

namespace Lorrato.MergedEnemyMod
{
    internal static class HazardTiming
    {
        public static float ActiveDelta(float previous, float current,
            float warning, float lifetime)
        {
            return Math.Max(0f, Math.Min(current, warning + lifetime) -
                Math.Max(previous, warning));
        }

        public static bool Exposure(ref float exposure, float elapsed,
            float threshold, bool exposed)
        {
            // Exposure falls twice as fast as it rises and never goes below zero.
            exposure = Math.Max(0f, exposure + Math.Max(0f, elapsed) *
                (exposed ? 1f : -2f));
            if (exposure < threshold) return false;
            exposure = 0f;
            return true;
        }

        public static int NextCut(ref float age, ref int next, float warning,
            float interval)
        {
            // Returns cut 0, then cut 1 at most. Firing cut 0 resets age to warning, so cut 1
            // comes one interval later.
            if (next >= 2 || age < warning + next * interval) return -1;
            int cut = next++;
            if (next == 1) age = warning;
            return cut;
        }
    }
}
