/*
 * Holds the constants for one attack and tests whether a target is hit: not in low stance, 0.25 to
 * 8.5 units away, within 65 degrees of facing and within 2.2 units vertically.
 */
using System;

namespace Lorrato.MergedEnemyMod;

internal static class ChatterjawRules
{
    internal const float Cooldown = 9;
    internal const float Warning = 1.3f;
    internal const float Range = 8.5f;
    internal const float HalfAngle = 65;
    internal const int Damage = 65;

    internal static bool Contact(float distance, float facingDot, float vertical, bool lowStance)
    {
        return !lowStance &&
            distance >= 0.25f && distance <= Range &&
            facingDot >= (float)Math.Cos(HalfAngle * Math.PI / 180.0) &&
            Math.Abs(vertical) <= 2.2f;
    }
}
