/*
 * Copies the settings of the reworked attacks into the static fields of ReworkRules. Each value is
 * read once when Bind runs, so a change made afterwards is not seen until Bind runs again. The
 * Deathgaze, Trickster, Redline, Resonance, Deathlight and Parallax entries are bound here with
 * their limits. The House values are read from Plugin entries and clamped in code.
 */
using BepInEx.Configuration;

namespace Lorrato.MergedEnemyMod
{
    internal static class ReworkConfiguration
    {
        /// <summary>
        /// Must run after the Plugin House entries are bound, because their Value is read at the
        /// end.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // The bound entry is not kept, only its current value.
            ReworkRules.EyeWarning = config.Bind("Deathgaze", "ClosedEyeWarningSeconds", 1.2f,
                new ConfigDescription("Invulnerable closed-eye wind-up before the gaze flash.", new AcceptableValueRange<float>(0.1f, 30f))).Value;
            ReworkRules.EyeOpen = config.Bind("Deathgaze", "VulnerableOpenSeconds", 3f,
                new ConfigDescription("Vulnerable open-eye interval after the flash.", new AcceptableValueRange<float>(0.1f, 30f))).Value;
            // All damage settings share the integer range 0–500. A value of 0 is allowed.
            ReworkRules.EyeDamage = config.Bind("Deathgaze", "OpeningFlashDamage", 60,
                new ConfigDescription("Player damage for the 1.3.0 reworked attack. Host setting is synchronized.", new AcceptableValueRange<int>(0, 500))).Value;
            ReworkRules.TowerDamage = config.Bind("Trickster", "TowerStrikeDamage", 75,
                new ConfigDescription("Player damage for the 1.3.0 reworked attack. Host setting is synchronized.", new AcceptableValueRange<int>(0, 500))).Value;
            ReworkRules.ChargeDamage = config.Bind("Redline", "ChargeContactDamage", 60,
                new ConfigDescription("Player damage for the 1.3.0 reworked attack. Host setting is synchronized.", new AcceptableValueRange<int>(0, 500))).Value;
            ReworkRules.TrailDamage = config.Bind("Redline", "DelayedTrailDamage", 75,
                new ConfigDescription("Player damage for the 1.3.0 reworked attack. Host setting is synchronized.", new AcceptableValueRange<int>(0, 500))).Value;
            ReworkRules.ChargeWarning = config.Bind("Redline", "ChargeWarningSeconds", 1f,
                new ConfigDescription("World-space warning before fixed-direction charge.", new AcceptableValueRange<float>(0.1f, 30f))).Value;
            // The time settings in this group share the 0.1–30 s range.
            ReworkRules.TrailDelay = config.Bind("Redline", "TrailExplosionDelay", 2f,
                new ConfigDescription("Delay after the charge ends before its actual path explodes.", new AcceptableValueRange<float>(0.1f, 30f))).Value;
            // The half-widths allow 0.1–8. A half-width of 1.5 gives a blast 3 m wide.
            ReworkRules.TrailHalfWidth = config.Bind("Redline", "TrailExplosionHalfWidth", 1.5f,
                new ConfigDescription("Half-width of the player-only delayed blast.", new AcceptableValueRange<float>(0.1f, 8f))).Value;
            ReworkRules.WaveWarning = config.Bind("Resonance", "SoundWaveWarningSeconds", 1f,
                new ConfigDescription("Visible sound-wave wind-up.", new AcceptableValueRange<float>(0.1f, 30f))).Value;
            // At the default 8 m/s, the wave covers 24 m in 3 s.
            ReworkRules.WaveSpeed = config.Bind("Resonance", "SoundWaveSpeed", 8f,
                new ConfigDescription("Travelling sound wave speed in metres/second.", new AcceptableValueRange<float>(0.1f, 30f))).Value;
            ReworkRules.WaveHalfWidth = config.Bind("Resonance", "SoundWaveHalfWidth", 3f,
                new ConfigDescription("Half-width of the wall-reflected wave.", new AcceptableValueRange<float>(0.1f, 8f))).Value;
            ReworkRules.WaveDamage = config.Bind("Resonance", "SoundWaveDamage", 55,
                new ConfigDescription("Player damage for the 1.3.0 reworked attack. Host setting is synchronized.", new AcceptableValueRange<int>(0, 500))).Value;
            ReworkRules.SlamDamage = config.Bind("Deathlight", "CarrySlamDamage", 70,
                new ConfigDescription("Player damage for the 1.3.0 reworked attack. Host setting is synchronized.", new AcceptableValueRange<int>(0, 500))).Value;
            ReworkRules.LightDamage = config.Bind("Deathlight", "FloorLightDamage", 20,
                new ConfigDescription("Player damage for the 1.3.0 reworked attack. Host setting is synchronized.", new AcceptableValueRange<int>(0, 500))).Value;
            ReworkRules.EchoDamage = config.Bind("Parallax", "DepartureEchoDamage", 65,
                new ConfigDescription("Player damage for the 1.3.0 reworked attack. Host setting is synchronized.", new AcceptableValueRange<int>(0, 500))).Value;
            // The House values come from Plugin entries bound elsewhere and are clamped here.
            // Rule strength is 1 to 6, radius 1 to 50, warning 0.1 to 30, movement tolerance 0.05
            // to 5, damage 0 to 500 and step delay 0.05 to 10.
            ReworkRules.HouseStrength = UnityEngine.Mathf.Clamp(Plugin.HouseEdgeRuleStrength.Value, 1, 6);
            // Clamping here keeps out-of-range entries from reaching ReworkRules. For example, a
            // radius setting of 80 becomes 50.
            ReworkRules.HouseRadius = UnityEngine.Mathf.Clamp(Plugin.HouseEdgeRuleRadius.Value, 1f, 50f);
            ReworkRules.HouseWarning = UnityEngine.Mathf.Clamp(Plugin.HouseEdgeWarningSeconds.Value, 0.1f, 30f);
            ReworkRules.HouseTolerance = UnityEngine.Mathf.Clamp(Plugin.HouseEdgeMovementTolerance.Value, 0.05f, 5f);
            // Uses the integer Clamp overload, so a setting of 700 becomes 500.
            ReworkRules.HouseDamage = UnityEngine.Mathf.Clamp(Plugin.HouseEdgeRuleDamage.Value, 0, 500);
            ReworkRules.HouseStepDelay = UnityEngine.Mathf.Clamp(Plugin.HouseEdgeStepDelay.Value, 0.05f, 10f);
        }
    }
}
