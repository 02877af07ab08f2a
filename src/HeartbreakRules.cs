using System;

namespace Lorrato.MergedEnemyMod;

internal static class HeartbreakRules
{
    internal const float Cooldown = 8;
    internal const float CastRange = 12;
    internal const float Warning = 1.4f;
    internal const float Radius = 3;
    internal const int Damage = 60;

    /// <summary>
    /// Inside the ring around the heart and within 2.2 vertically of its floor point.
    /// </summary>
    internal static bool Contact(float distance, float vertical)
    {
        return distance <= Radius && Math.Abs(vertical) <= 2.2f;
    }
}
