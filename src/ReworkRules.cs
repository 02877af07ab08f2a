/*
 * Keeps the tunable attack numbers in static fields and provides pure formulas for attack timing,
 * reach and contact. Snapshot packs 22 values in a fixed order. ApplySnapshot checks a full array
 * before replacing all values at once.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

internal static class ReworkRules
{
    internal static float EyeWarning = 1.2f;
    internal static float EyeOpen = 3;
    internal static int EyeDamage = 60;
    internal static int TowerDamage = 75;
    internal static int ChargeDamage = 60;
    internal static int TrailDamage = 75;
    internal static float ChargeWarning = 1;
    internal static float TrailDelay = 2;
    internal static float TrailHalfWidth = 1.5f;
    internal static float WaveWarning = 1;
    internal static float WaveSpeed = 8;
    internal static float WaveHalfWidth = 3;
    internal static int WaveDamage = 55;
    internal static int SlamDamage = 70;
    internal static int LightDamage = 20;
    internal static int EchoDamage = 65;
    internal static int HouseStrength = 4;
    internal static int HouseDamage = 55;
    internal static float HouseRadius = 12;
    internal static float HouseWarning = 0.8f;
    internal static float HouseTolerance = 0.45f;
    internal static float HouseStepDelay = 0.11f;

    /// <summary>
    /// The order is fixed and differs from the field declarations near the end (HouseDamage is
    /// index 20, after HouseTolerance), so ApplySnapshot must use the same indices.
    /// </summary>
    internal static float[] Snapshot()
    {
        return new[]
        {
            EyeWarning, EyeOpen, EyeDamage, TowerDamage, ChargeDamage, TrailDamage,
            ChargeWarning, TrailDelay, TrailHalfWidth, WaveWarning, WaveSpeed,
            WaveHalfWidth, WaveDamage, SlamDamage, LightDamage, EchoDamage,
            HouseStrength, HouseRadius, HouseWarning, HouseTolerance, HouseDamage,
            HouseStepDelay
        };
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    internal static bool ApplySnapshot(float[] values)
    {
        // Rejects anything but exactly 22 finite values from 0 to 500; on any rejection nothing is
        // changed.
        if (values == null || values.Length != 22) return false;
        foreach (var value in values) if (!Finite(value) || value < 0 || value > 500) return false;
        // Timing, width and speed entries need at least 0.1 to avoid zero-length windows.
        foreach (int i in new[] { 0, 1, 6, 7, 8, 9, 10, 11 })
            if (values[i] < 0.1f) return false;
        if (values[16] < 1 || values[16] > 6 || values[17] < 1 || values[18] < 0.1f ||
            values[19] < 0.05f || values[21] < 0.05f) return false;
        // Damage values are cast to int, so 55.9 becomes 55.
        EyeWarning = values[0]; EyeOpen = values[1]; EyeDamage = (int)values[2];
        TowerDamage = (int)values[3]; ChargeDamage = (int)values[4]; TrailDamage = (int)values[5];
        ChargeWarning = values[6]; TrailDelay = values[7]; TrailHalfWidth = values[8];
        WaveWarning = values[9]; WaveSpeed = values[10]; WaveHalfWidth = values[11];
        WaveDamage = (int)values[12]; SlamDamage = (int)values[13]; LightDamage = (int)values[14];
        EchoDamage = (int)values[15]; HouseStrength = (int)values[16]; HouseRadius = values[17];
        HouseWarning = values[18]; HouseTolerance = values[19]; HouseDamage = (int)values[20];
        HouseStepDelay = values[21];
        return true;
    }
    internal static int SkullLimit(bool equippedHead) => equippedHead ? 5 : 3;
    internal static int HandLimit(bool equippedHead) => equippedHead ? 3 : 2;

    internal static bool EyeClosed(float age)
    {
        return age >= 0 && age < EyeWarning;
    }

    /// <summary>
    /// Zero during the warning, then 13 units per second for this step, capped so the charge ends
    /// at ChargeWarning + 1.5. With ChargeWarning 1, age 2.45 and a 0.1 step, only 0.05 seconds
    /// remain, giving 0.65.
    /// </summary>
    internal static float ChargeDistance(double age, float stepSeconds)
    {
        if (age < ChargeWarning) return 0;
        float step = Math.Max(0, stepSeconds);
        double measured = Math.Max(0, Math.Min(step, ChargeWarning + 1.5 - age));
        return 13f * (float)measured;
    }

    internal static bool ChargeFinished(double age) => age >= ChargeWarning + 1.5;
    /// <summary>
    /// Negative network ids become 0 in multiplayer; single player uses the local id.
    /// </summary>
    internal static int ObjectId(bool multiplayer, int networkId, int localId) =>
        multiplayer ? Math.Max(0, networkId) : localId;
    /// <summary>
    /// One level per 0.7 units of clearance above 0.3, capped at 4 and at what is available, with
    /// at least 1: clearance 2.5 gives floor(2.2 / 0.7) = 3.
    /// </summary>
    internal static int TowerLevels(float clearance, int available) =>
        Math.Max(1, Math.Min(Math.Min(4, available), (int)Math.Floor(Math.Max(0, clearance - 0.3f) / 0.7f)));
    internal static bool ShouldLeaveEcho(bool departure, bool host, bool alive) => departure & host & alive;
    /// <summary>
    /// Spans a 0.4 margin past each end of the wave's covered stretch, and only when that stretch
    /// has positive length.
    /// </summary>
    internal static bool WaveContact(float along, float side, float vertical, float from, float to) =>
        to > from && along >= from - 0.4f && along <= to + 0.4f &&
        Math.Abs(side) <= WaveHalfWidth && Math.Abs(vertical) <= 1.3f;
    /// <summary>
    /// Rises linearly to lift over 1.2 seconds, then falls to 0 over 0.55 seconds; lift 2 at age
    /// 0.6 gives 1, and at age 1.475 also 1.
    /// </summary>
    internal static float CarryHeight(float age, float lift)
    {
        float target = Math.Max(0, lift);
        float Clamp(float value) => Math.Max(0f, Math.Min(1f, value));
        return target * (age < 1.2f ? Clamp(age / 1.2f) : 1 - Clamp((age - 1.2f) / 0.55f));
    }

    /// <summary>
    /// Accepts only serials newer than the last one received, with at most 256 points and 128 ids.
    /// </summary>
    internal static bool ValidEvent(int serial, int received, int points, int ids) =>
        serial > received && points >= 0 && points <= 256 && ids >= 0 && ids <= 128;
}
