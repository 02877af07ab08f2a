/*
 * Sets up the mutant-enemy plugin. Awake binds the tunable values to the BepInEx config file,
 * upgrades untouched old defaults through two ordered balance migrations, then applies Harmony
 * patches and starts the optional-mod and host-sync helpers. The static ConfigEntry fields are
 * state shared by the rest of the mod and are valid only after Awake has run. Helper methods
 * compute the level-scaled mutant health, check a mutant name against the host's disabled list,
 * and find game assets (a grenade item, a laser prefab, enemy setups) in the REPOLib registries,
 * caching what they find. Host-side spawn helpers create extra Bangers, networked extra heads and
 * timed balloon chain explosions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

/// <summary>
/// Because these are soft dependencies, BepInEx loads this plugin after those two plugins when they
/// are installed and still loads it when they are absent. Awake hands the Harmony instance to
/// OptionalModCompatibility.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("WesleysEnemies", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Aolion.BerserkerEnemies_Reborn", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Identifies the plugin to BepInEx and is also used as the Harmony instance ID in Awake, so
    /// all patches applied through _harmony are grouped under it.
    /// </summary>
    public const string Guid = "com.lorrato.repomutations";
    public const string Name = "REPO Mutant Enemies";
    public const string Version = "1.3.1";

    /// <summary>
    /// Instance and Log are assigned at the very start of Awake. The null! initialiser only
    /// silences nullability warnings, so reading either one before Awake gives null.
    /// </summary>
    public static Plugin Instance { get; private set; } = null!;
    public static ManualLogSource Log { get; private set; } = null!;
    /// <summary>
    /// Holds the Harmony instance that Awake creates after all config entries are bound and
    /// migrated. The same instance is passed to OptionalModCompatibility.Initialize.
    /// </summary>
    private Harmony? _harmony;

    /// <summary>
    /// Every ConfigEntry field below starts as a null! placeholder and is assigned in Awake. Code
    /// that reads .Value must run after the plugin has loaded.
    /// </summary>
    public static ConfigEntry<float> MutationChancePerLevel = null!;
    public static ConfigEntry<float> MutationMaxChance = null!;
    public static ConfigEntry<int> MutationMaxMutantsPerLevel = null!;
    public static ConfigEntry<float> MutationHealthMultiplier = null!;
    public static ConfigEntry<float> MutationHealthBonusPerLevel = null!;
    public static ConfigEntry<float> MutationMaxHealthMultiplier = null!;
    public static ConfigEntry<float> MutationAuraRange = null!;
    public static ConfigEntry<float> MutationAuraIntensity = null!;
    /// <summary>
    /// Free text. IsMutationEnabled does not read this entry directly; it reads the DisabledMutants
    /// string held by MutationHostSync.Current.
    /// </summary>
    public static ConfigEntry<string> MutationDisabledMutants = null!;
    public static ConfigEntry<int> MutationSurgeInterval = null!;
    /// <summary>
    /// Records which balance migrations have already run. It is 0 on a fresh file, and the
    /// migration methods raise it to 1 and then 2, so each migration runs at most once per config
    /// file.
    /// </summary>
    public static ConfigEntry<int> MutationBalanceRevision = null!;

    // --- Boomday Boy ---
    public static ConfigEntry<float> BoomdayFuseRange = null!;
    public static ConfigEntry<float> BoomdayFuseTime = null!;
    public static ConfigEntry<float> BoomdayExplodeCooldown = null!;
    public static ConfigEntry<int> BoomdayCoreDamage = null!;
    public static ConfigEntry<int> BoomdayBalloonDamage = null!;
    public static ConfigEntry<float> BoomdayBalloonTouchRadius = null!;

    // --- Meltdown Crew ---
    public static ConfigEntry<float> MeltdownSlowSpeed = null!;
    public static ConfigEntry<float> MeltdownFastSpeed = null!;
    public static ConfigEntry<float> MeltdownBaseSpeed = null!;
    public static ConfigEntry<float> MeltdownHomingForce = null!;
    public static ConfigEntry<float> MeltdownHeadFlightSeconds = null!;
    public static ConfigEntry<int> MeltdownHeadDamage = null!;

    // --- Snatcher ---
    public static ConfigEntry<int> SnatcherDamage = null!;

    // --- Deadeye ---
    public static ConfigEntry<float> DeadeyeBeamSeconds = null!;
    public static ConfigEntry<int> RicochetDamage = null!;
    public static ConfigEntry<float> RicochetWarningSeconds = null!;
    /// <summary>
    /// This is a cached value, not a config entry. GetPhotonBlasterLaserPrefab overwrites it with
    /// the gun's range once it finds the laser item, so callers see 50 until that lookup succeeds.
    /// </summary>
    public static float PhotonBlasterRange { get; private set; } = 50f;

    // --- Fenrir ---
    public static ConfigEntry<float> ElsaCountdownSeconds = null!;
    public static ConfigEntry<float> ElsaTransformBlastSize = null!;
    public static ConfigEntry<int> ElsaTransformBlastDamage = null!;

    // --- Big Bang ---
    public static ConfigEntry<int> BigBangPackSize = null!;
    public static ConfigEntry<float> BigBangExplosionSize = null!;
    public static ConfigEntry<int> BigBangPlayerDamage = null!;
    public static ConfigEntry<int> BigBangEnemyDamage = null!;

    // --- Glutton ---
    public static ConfigEntry<float> GluttonEatRadius = null!;
    public static ConfigEntry<int> GluttonMaxSwallowed = null!;
    public static ConfigEntry<int> GluttonHpPerPoint = null!;
    public static ConfigEntry<int> GluttonDamagePerPoint = null!;
    public static ConfigEntry<float> GluttonMassPerPoint = null!;
    public static ConfigEntry<float> GluttonDropInvincibleSeconds = null!;

    // --- Alpha ---
    public static ConfigEntry<float> AlphaCountdownSeconds = null!;
    public static ConfigEntry<float> AlphaHuntSeconds = null!;

    // --- Belladonna ---
    public static ConfigEntry<int> BelladonnaEchoCount = null!;
    public static ConfigEntry<int> BelladonnaBellWaveDamage = null!;
    public static ConfigEntry<float> BelladonnaPrimaryRingRadius = null!;
    public static ConfigEntry<float> BelladonnaEchoInterval = null!;
    public static ConfigEntry<float> BelladonnaEchoRingRadius = null!;
    public static ConfigEntry<int> BelladonnaAttackDamage = null!;
    public static ConfigEntry<float> BelladonnaAngerSpeedMultiplier = null!;
    public static ConfigEntry<float> BelladonnaMemoryMultiplier = null!;

    // --- Flambe ---
    public static ConfigEntry<float> FlambeGrenadeSpeed = null!;
    public static ConfigEntry<float> FlambeGrenadeFuse = null!;
    public const string FlambeGrenadeTag = "LorratoFlambeGrenade";
    /// <summary>
    /// Cache for GetGrenadeItem's single search. Once _grenadeSearched is true, the cached item is
    /// returned for the rest of the session, even when it is null.
    /// </summary>
    private static Item? _grenadeItem;
    private static bool _grenadeSearched;

    // --- Singularity ---
    public static ConfigEntry<float> SingularityPullRadius = null!;
    public static ConfigEntry<float> SingularityPullForce = null!;
    public static ConfigEntry<float> SingularityOrbitForce = null!;
    public static ConfigEntry<float> SingularityLaunchForce = null!;
    public static ConfigEntry<float> SingularityImpactMultiplier = null!;

    // --- Faultline ---
    public static ConfigEntry<int> FaultlineEruptionCount = null!;
    public static ConfigEntry<float> FaultlineEruptionSpacing = null!;
    public static ConfigEntry<float> FaultlineCrackWarningSeconds = null!;
    public static ConfigEntry<float> FaultlineCrackWidth = null!;
    public static ConfigEntry<int> FaultlineEruptionDamage = null!;
    public static ConfigEntry<float> FaultlineHitCooldown = null!;

    // --- Kaleidoscope ---
    public static ConfigEntry<float> KaleidoscopeSweepSeconds = null!;
    public static ConfigEntry<float> KaleidoscopeSweepRadius = null!;
    public static ConfigEntry<float> KaleidoscopeWarningSeconds = null!;
    public static ConfigEntry<float> KaleidoscopeBladeHalfWidth = null!;
    public static ConfigEntry<int> KaleidoscopeBladeDamage = null!;

    // --- House Edge ---
    public static ConfigEntry<int> HouseEdgeRuleStrength = null!;
    public static ConfigEntry<float> HouseEdgeRuleRadius = null!;
    public static ConfigEntry<float> HouseEdgeWarningSeconds = null!;
    public static ConfigEntry<float> HouseEdgeMovementTolerance = null!;
    public static ConfigEntry<int> HouseEdgeRuleDamage = null!;
    public static ConfigEntry<float> HouseEdgeStepDelay = null!;

    // --- Contagion ---
    public static ConfigEntry<float> ContagionInfectRadius = null!;
    public static ConfigEntry<int> ContagionInfectCount = null!;
    public static ConfigEntry<float> ContagionTrapSize = null!;
    public static ConfigEntry<int> ContagionTrapDamage = null!;

    // --- Blood Bank ---
    public static ConfigEntry<int> BloodBankDebtDamage = null!;
    public static ConfigEntry<float> BloodBankDebtSeconds = null!;
    /// <summary>
    /// These three Contagion entries are declared under the Blood Bank header but are bound into
    /// the Contagion section in Awake. The grouping of field declarations has no effect on the
    /// config file.
    /// </summary>
    public static ConfigEntry<float> ContagionCloudRadius = null!;
    public static ConfigEntry<float> ContagionCloudLifetime = null!;
    public static ConfigEntry<float> ContagionExposureSeconds = null!;
    public static ConfigEntry<float> BloodBankHealRadius = null!;
    public static ConfigEntry<float> BloodBankHealMultiplier = null!;
    public static ConfigEntry<int> BloodBankMaxHealPerPulse = null!;
    public static ConfigEntry<float> BloodBankDamageResistance = null!;
    public static ConfigEntry<float> BloodBankShieldSeconds = null!;

    // --- Power Leech ---
    public static ConfigEntry<float> PowerLeechRadius = null!;
    public static ConfigEntry<float> PowerLeechDrainPerSecond = null!;

    // --- Railgun ---
    public static ConfigEntry<float> RailgunSpeedMultiplier = null!;
    public static ConfigEntry<float> RailgunImpactMultiplier = null!;
    public static ConfigEntry<float> RailgunChargeSeconds = null!;

    // --- Blackout ---
    public static ConfigEntry<float> BlackoutRadius = null!;
    public static ConfigEntry<float> BlackoutLightMultiplier = null!;
    public static ConfigEntry<float> BlackoutRefreshInterval = null!;
    public static ConfigEntry<float> BlackoutSpeedMultiplier = null!;

    // --- Aftershock ---
    public static ConfigEntry<float> AftershockCorridorLength = null!;
    public static ConfigEntry<float> AftershockStartWidth = null!;
    public static ConfigEntry<float> AftershockCloseSeconds = null!;
    public static ConfigEntry<int> AftershockClapDamage = null!;
    public static ConfigEntry<float> AftershockGrabDisableSeconds = null!;

    // --- Optional Wesley mutants ---
    public static ConfigEntry<float> WesleyAttackCooldown = null!;
    public static ConfigEntry<float> WesleyTargetRange = null!;
    public static ConfigEntry<float> WesleyWarningSeconds = null!;
    public static ConfigEntry<float> HydroshockRadius = null!;
    public static ConfigEntry<int> HydroshockDamage = null!;
    public static ConfigEntry<float> FlashpointRadius = null!;
    public static ConfigEntry<int> FlashpointDamage = null!;
    public static ConfigEntry<float> ScramblerRadius = null!;
    public static ConfigEntry<float> ScramblerForce = null!;
    public static ConfigEntry<int> ScramblerDamage = null!;
    public static ConfigEntry<float> CrossfireLength = null!;
    public static ConfigEntry<float> CrossfireHalfWidth = null!;
    public static ConfigEntry<int> CrossfireDamage = null!;
    public static ConfigEntry<float> BarrageLength = null!;
    public static ConfigEntry<float> BarrageHalfWidth = null!;
    public static ConfigEntry<int> BarrageDamage = null!;
    public static ConfigEntry<float> EffigyEscapeDistance = null!;
    public static ConfigEntry<int> EffigyDamage = null!;

    /// <summary>
    /// Runs once when BepInEx loads the plugin. Binding must come before the migrations because
    /// they compare each entry's loaded value. The migrations run in revision order so that
    /// revision 2 sees revision 1's results. Patches and host sync are installed last, once every
    /// entry holds its final value.
    /// </summary>
    private void Awake()
    {
        // Publishing Instance and Log first lets any code reached later in Awake, including the
        // migrations and patch setup, log through the static Log.
        Instance = this;
        Log = Logger;

        // Config.Bind returns the value already stored in the file when the section and key exist,
        // and uses the default only for a new key. Defaults here therefore affect only fresh
        // files, which is why changed defaults need the migration methods below.
        MutationChancePerLevel = Config.Bind("Mutation",
            "ChancePerLevel", 0.025f,
            "Mutation chance per level, per mutation type. Chance = level x this (2.5% per level by default), then capped by MaxChance below. In multiplayer the lobby host's value applies.");
        MutationMaxChance = Config.Bind("Mutation",
            "MaxChance", 0.25f,
            "Hard cap on the per-type mutation chance, no matter how deep the run goes. Default 0.25 = at most a 25% chance per enemy type. Set to 1 for the old uncapped behaviour, or lower to make mutants rarer. In multiplayer the lobby host's value applies.");
        MutationMaxMutantsPerLevel = Config.Bind("Mutation",
            "MaxMutantsPerLevel", 6,
            "Maximum number of distinct enemy bodies that can become mutants in one level, including guaranteed surge levels and optional Wesley enemies. A four-Gnome Trickster group uses four slots; Big Bang squad members use slots too. A respawning enemy does not use another slot. Default 6. Set to 0 for unlimited mutations (the previous behaviour). In multiplayer the lobby host's value applies; choose it before opening the room.");
        MutationHealthMultiplier = Config.Bind("Mutation",
            "HealthMultiplier", 2.0f,
            "Base health multiplier applied to every mutated enemy.");
        // HealthMultiplier, HealthBonusPerLevel and MaxHealthMultiplier feed
        // CurrentHealthMultiplier. It adds the per-level bonus to the base for each completed
        // level, then clamps the sum to the cap.
        MutationHealthBonusPerLevel = Config.Bind("Mutation",
            "HealthBonusPerLevel", 0.05f,
            "Extra health multiplier added for every completed level. Default 0.05 means a base 2x mutant has 2.5x health after ten completed levels.");
        MutationMaxHealthMultiplier = Config.Bind("Mutation",
            "MaxHealthMultiplier", 3.5f,
            "Hard cap for the level-scaled mutant health multiplier.");
        MutationAuraRange = Config.Bind("Mutation",
            "AuraLightRange", 6.0f,
            "Range of the coloured aura light attached to every mutated enemy (works even on invisible enemies).");
        MutationAuraIntensity = Config.Bind("Mutation",
            "AuraLightIntensity", 12f,
            "Brightness of the coloured aura light.");
        // Empty by default, which IsMutationEnabled treats as nothing disabled. Matching against
        // this list ignores case, spaces, punctuation and accents, so "flambe" disables Flambé.
        MutationDisabledMutants = Config.Bind("Mutation",
            "DisabledMutants", "",
            "Comma-separated mutant names to disable (for example: Big Bang, Flambe, Singularity). In multiplayer the lobby host's list applies.");
        MutationSurgeInterval = Config.Bind("Mutation",
            "GuaranteedSurgeInterval", 5,
            "Every Nth displayed level uses a 100% mutation roll for supported enemies, subject to MaxMutantsPerLevel and DisabledMutants. Default 5 means levels 5, 10, 15, ... Set to 0 to disable. In multiplayer the lobby host's value applies.");
        // Defaults to 0, so a fresh or pre-migration file runs both migrations once. A fresh file
        // keeps its defaults because every revision-1 change that matches a current default is
        // undone by revision 2. For example, HealthMultiplier goes from 2 to 1.65 and back to 2.
        MutationBalanceRevision = Config.Bind("Mutation",
            "BalanceRevision", 0,
            "Internal default-balance revision. Old untouched defaults are migrated once; customized values are preserved.");

        // Every BoomdayBoy default here equals revision 2's new value for that entry. A file
        // migrated from untouched old defaults therefore ends up with the same numbers as a fresh
        // file.
        BoomdayFuseRange = Config.Bind("BoomdayBoy",
            "FuseRange", 5.0f,
            "Player distance that lights the fuse.");
        BoomdayFuseTime = Config.Bind("BoomdayBoy",
            "FuseTime", 2.25f,
            "Seconds from fuse lit to an explosion.");
        BoomdayExplodeCooldown = Config.Bind("BoomdayBoy",
            "ExplodeCooldown", 3.5f,
            "Seconds before a Boomday Boy can explode again. It survives its own blasts (recurring threat).");
        BoomdayCoreDamage = Config.Bind("BoomdayBoy",
            "CoreDamage", 55,
            "Explosion damage (proximity & death blasts). Uses the game's real explosion.");
        BoomdayBalloonDamage = Config.Bind("BoomdayBoy",
            "BalloonDamage", 30,
            "Per-balloon explosion damage. Uses the game's real explosion.");
        BoomdayBalloonTouchRadius = Config.Bind("BoomdayBoy",
            "BalloonTouchRadius", 1.5f,
            "A balloon explodes when a player comes this close to it (enemies only pop it, no explosion).");

        MeltdownSlowSpeed = Config.Bind("MeltdownCrew",
            "SlowHeadSpeed", 0.5f,
            "Speed factor of the sluggish 2nd head in the volley (1 = normal Cleanup Crew head speed).");
        MeltdownFastSpeed = Config.Bind("MeltdownCrew",
            "FastHeadSpeed", 2.0f,
            "Speed factor of the frantic 3rd head in the volley (1 = normal Cleanup Crew head speed).");
        MeltdownBaseSpeed = Config.Bind("MeltdownCrew",
            "BaseHeadSpeed", 4.0f,
            "Reference horizontal head speed (m/s) that the slow/fast factors scale. The head's speed is capped at this x factor.");
        MeltdownHomingForce = Config.Bind("MeltdownCrew",
            "FastHeadHomingForce", 12f,
            "Extra homing force applied to the fast head per (factor-1) so it actually reaches its higher speed and tracks the player.");
        MeltdownHeadFlightSeconds = Config.Bind("MeltdownCrew",
            "HeadFlightSeconds", 7.0f,
            "How long each of the two EXTRA heads chases before it detonates. Set to roughly match the vanilla head's own fuse (~7s) so all three explode together — only their movement SPEED differs (0.5x / 2x).");
        MeltdownHeadDamage = Config.Bind("MeltdownCrew",
            "ExtraHeadDamage", 75,
            "Explosion damage of each extra head. The original vanilla head still remains in the three-head volley.");

        SnatcherDamage = Config.Bind("Snatcher",
            "Damage", 45,
            "Damage dealt the instant a Snatcher (mutated Hidden) whisks you away.");

        RicochetDamage = Config.Bind("Ricochet",
            "Damage", 60,
            "Damage once per reflected volley. Huntsman alternative to Deadeye; respects DisabledMutants.");
        RicochetWarningSeconds = Config.Bind("Ricochet",
            "WarningSeconds", 0.9f,
            "Warning time for the fixed three-bounce firing path.");

        DeadeyeBeamSeconds = Config.Bind("Deadeye",
            "BeamSeconds", 3.0f,
            "How long the Photon Blaster beam keeps firing each time a Deadeye (mutated Huntsman) shoots.");

        ElsaCountdownSeconds = Config.Bind("Fenrir",
            "CountdownSeconds", 3.5f,
            "Fenrir (mutated Elsa): when the dog form spots a player it freezes for this long — a warning to flee — then transforms and attacks as normal.");
        ElsaTransformBlastSize = Config.Bind("Fenrir",
            "TransformBlastSize", 1.05f,
            "Fenrir: size of the enemy-safe shockwave released when the countdown reaches zero.");
        ElsaTransformBlastDamage = Config.Bind("Fenrir",
            "TransformBlastDamage", 60,
            "Fenrir: player damage dealt by the transformation shockwave.");

        BigBangPackSize = Config.Bind("BigBang",
            "PackSize", 2,
            "Big Bang (mutated Banger): total squad size, clamped to 1-12 (live Bangers counted first, only the difference is summoned). NOTE: if you already have a config file, edit PackSize there — the new default only applies to a fresh config.");
        BigBangExplosionSize = Config.Bind("BigBang",
            "ExplosionSize", 1.2f,
            "Big Bang: blast radius/size (the shop grenade is 0.8, the vanilla Banger self-detonate is 1.0).");
        BigBangPlayerDamage = Config.Bind("BigBang",
            "PlayerDamage", 80,
            "Big Bang: player damage per blast.");
        BigBangEnemyDamage = Config.Bind("BigBang",
            "EnemyDamage", 150,
            "Big Bang: enemy damage per blast (high = squad chain-reactions).");

        GluttonEatRadius = Config.Bind("Glutton",
            "EatRadius", 2.5f,
            "Glutton (mutated Animal): loose valuables within this range get swallowed. Kill it to get everything back.");
        GluttonMaxSwallowed = Config.Bind("Glutton",
            "MaxSwallowed", 12,
            "Glutton: maximum number of valuables it can hold in its belly.");
        GluttonHpPerPoint = Config.Bind("Glutton",
            "HpPerSizePoint", 25,
            "Glutton: HP gained per size point eaten (valuables are worth 1-4 points by physical size).");
        GluttonDamagePerPoint = Config.Bind("Glutton",
            "DamagePerSizePoint", 4,
            "Glutton: contact damage gained per size point eaten.");
        GluttonMassPerPoint = Config.Bind("Glutton",
            "MassPerSizePoint", 0.6f,
            "Glutton: body mass gained per size point eaten (heavier = harder to shove around).");
        GluttonDropInvincibleSeconds = Config.Bind("Glutton",
            "DropInvincibleSeconds", 2.0f,
            "Glutton: brief damage-immunity given to the valuables it coughs up on death, so the killing blast doesn't instantly destroy them.");

        AlphaCountdownSeconds = Config.Bind("Alpha",
            "CountdownSeconds", 5f,
            "Alpha (mutated Apex Predator): it freezes for this long with a countdown before transforming (like Fenrir) — then swaps places with a random other enemy and howls.");
        AlphaHuntSeconds = Config.Bind("Alpha",
            "HuntSeconds", 15f,
            "Alpha: how long its howl keeps every enemy on the map hunting its prey.");

        BelladonnaBellWaveDamage = Config.Bind("Belladonna",
            "RingDamage", 45,
            "Damage from each floor-level bell ring. Jump over the visible ring or let solid cover stop it.");
        BelladonnaEchoCount = Config.Bind("Belladonna",
            "EchoCount", 4,
            "Belladonna (mutated Bella): maximum nearby valuables that answer a bell with a delayed echo ring.");
        BelladonnaPrimaryRingRadius = Config.Bind("Belladonna",
            "PrimaryRingRadius", 10f,
            "Belladonna: radius of her primary ring and search radius for resonating valuables.");
        BelladonnaEchoInterval = Config.Bind("Belladonna",
            "EchoInterval", 0.18f,
            "Belladonna: extra delay between consecutive valuable echo rings.");
        // Only the section and key pair ties an entry to the user's file. Renaming the C# field is
        // harmless, but changing the key string starts a fresh entry at its default and leaves the
        // old value unused.
        BelladonnaEchoRingRadius = Config.Bind("Belladonna",
            "EchoRingRadius", 6f,
            "Belladonna: maximum radius of each ring echoed from a nearby valuable.");
        BelladonnaAttackDamage = Config.Bind("Belladonna",
            "AttackDamage", 60,
            "Belladonna: contact/attack damage of the real tricycle.");
        BelladonnaAngerSpeedMultiplier = Config.Bind("Belladonna",
            "AngerSpeedMultiplier", 2.5f,
            "Belladonna: how much faster than vanilla she escalates to her bell-ring/attack sequence and recovers between attacks (2.5 = roughly 2.5x faster). Continuously shrinks her internal wait timers, so this scales with whatever she just rolled rather than a fixed number.");
        BelladonnaMemoryMultiplier = Config.Bind("Belladonna",
            "MemoryMultiplier", 2f,
            "Belladonna: how much longer she remembers/stays angry at a player after losing sight of them, versus vanilla's ~10 seconds (2 = roughly twice as long, i.e. ~20s).");

        FlambeGrenadeSpeed = Config.Bind("Flambe",
            "GrenadeLaunchSpeed", 5f,
            "Flambé: launch speed of the four live grenades it flings each tumble attack (shop grenade blast; enemies are immune to it).");
        FlambeGrenadeFuse = Config.Bind("Flambe",
            "GrenadeFuseSeconds", 3f,
            "Flambé: fuse time of the launched grenades (the shop grenade's tick time is 3s).");

        SingularityPullRadius = Config.Bind("Singularity",
            "PullRadius", 10f,
            "Singularity (mutated Bowtie): radius of the gravity well created by its yell.");
        SingularityPullForce = Config.Bind("Singularity",
            "PullForce", 18f,
            "Singularity: inward acceleration applied to players and loose physics objects during the yell.");
        SingularityOrbitForce = Config.Bind("Singularity",
            "OrbitForce", 13f,
            "Singularity: tangential acceleration that traps loose valuables in orbit during the yell.");
        SingularityLaunchForce = Config.Bind("Singularity",
            "SlingshotForce", 20f,
            "Singularity: launch impulse used to fire captured valuables at players when the yell ends.");
        SingularityImpactMultiplier = Config.Bind("Singularity",
            "SlingshotImpactMultiplier", 8f,
            "Singularity: temporary player-impact multiplier on slingshotted valuables.");

        FaultlineEruptionCount = Config.Bind("Faultline",
            "EruptionCount", 4,
            "Faultline (mutated Trudge): length multiplier for each of the three persistent crack branches.");
        FaultlineEruptionSpacing = Config.Bind("Faultline",
            "EruptionSpacing", 2.1f,
            "Faultline: metres of branch length per length-multiplier step.");
        FaultlineCrackWarningSeconds = Config.Bind("Faultline",
            "CrackWarningSeconds", 0.8f,
            "Faultline: warning time before its three persistent cracks become dangerous.");
        FaultlineCrackWidth = Config.Bind("Faultline",
            "CrackWidth", 0.75f,
            "Faultline: damaging width of each persistent floor crack.");
        FaultlineEruptionDamage = Config.Bind("Faultline",
            "EruptionDamage", 40,
            "Faultline: player damage dealt while touching an active crack branch.");
        // Only revision 2 migrates this entry, moving an untouched 1.75 to 1.25. Revision 1 does
        // not list it.
        FaultlineHitCooldown = Config.Bind("Faultline",
            "CrackHitCooldown", 1.25f,
            "Faultline: minimum seconds between repeated hits from the same persistent crack field.");

        KaleidoscopeSweepSeconds = Config.Bind("Kaleidoscope",
            "SweepSeconds", 2.4f,
            "Kaleidoscope (mutated Clown): duration of one rotating three-blade prism sweep.");
        KaleidoscopeSweepRadius = Config.Bind("Kaleidoscope",
            "SweepRadius", 7f,
            "Kaleidoscope: length of each rotating prism blade from the laser impact point.");
        KaleidoscopeWarningSeconds = Config.Bind("Kaleidoscope",
            "WarningSeconds", 0.65f,
            "Kaleidoscope: warning time before the three rotating blades become dangerous.");
        KaleidoscopeBladeHalfWidth = Config.Bind("Kaleidoscope",
            "BladeHalfWidth", 0.6f,
            "Kaleidoscope: damaging half-width of each rotating prism blade.");
        KaleidoscopeBladeDamage = Config.Bind("Kaleidoscope",
            "BladeDamage", 40,
            "Kaleidoscope: damage dealt once when a rotating prism blade catches a player.");

        HouseEdgeRuleStrength = Config.Bind("HouseEdge",
            "RuleStrength", 4,
            "Count/strength of the restored 1.1.0 five colour rules.");
        HouseEdgeRuleRadius = Config.Bind("HouseEdge",
            "RuleRadius", 12f,
            "Radius of the colour-specific house rule, blocked by walls.");
        HouseEdgeWarningSeconds = Config.Bind("HouseEdge",
            "WarningSeconds", 0.8f,
            "Grace period before Red Light checks horizontal movement for 3.2 seconds.");
        HouseEdgeMovementTolerance = Config.Bind("HouseEdge",
            "MovementTolerance", 0.45f,
            "Horizontal movement allowed during Red Light.");
        HouseEdgeRuleDamage = Config.Bind("HouseEdge",
            "RuleDamage", 55,
            "Damage once for violating Red Light.");
        HouseEdgeStepDelay = Config.Bind("HouseEdge",
            "StepDelay", 0.11f,
            "Interval between the White rule's repeated launches.");

        ContagionCloudRadius = Config.Bind("Contagion",
            "SporeCloudRadius", 4f,
            "Radius of the lingering spore cloud left by each puke. Solid cover blocks exposure.");
        ContagionCloudLifetime = Config.Bind("Contagion",
            "SporeCloudLifetime", 8f,
            "Active seconds after the one-second warning. At most three clouds per Spewer.");
        ContagionExposureSeconds = Config.Bind("Contagion",
            "SporeExposureSeconds", 2f,
            "Exposure needed for ToxicBurstDamage. Exposure decays twice as fast outside the cloud.");
        ContagionInfectRadius = Config.Bind("Contagion",
            "InfectRadius", 9f,
            "Contagion (mutated Spewer): radius in which puke can infect loose valuables.");
        ContagionInfectCount = Config.Bind("Contagion",
            "InfectCount", 3,
            "Contagion: maximum valuables infected by one puke episode.");
        ContagionTrapSize = Config.Bind("Contagion",
            "ToxicBurstSize", 0.9f,
            "Contagion: size of the toxic backlash when an infected valuable is grabbed.");
        ContagionTrapDamage = Config.Bind("Contagion",
            "ToxicBurstDamage", 50,
            "Contagion: player damage dealt by an infected valuable's toxic backlash.");

        BloodBankDebtDamage = Config.Bind("BloodBank",
            "DebtDamage", 45,
            "Once-per-bite deferred damage. Stun or kill the Tick before the deadline to cancel the debt.");
        BloodBankDebtSeconds = Config.Bind("BloodBank",
            "DebtSeconds", 6f,
            "Seconds after feeding ends before blood debt resolves. A stun cancels pending and active debts.");
        BloodBankHealRadius = Config.Bind("BloodBank",
            "HealRadius", 10f,
            "Blood Bank (mutated Tick): radius in which stolen health is shared with other enemies.");
        BloodBankHealMultiplier = Config.Bind("BloodBank",
            "AllyHealMultiplier", 0.75f,
            "Blood Bank: nearby-enemy healing per point of health stolen from a player.");
        BloodBankMaxHealPerPulse = Config.Bind("BloodBank",
            "MaxHealPerPulse", 25,
            "Blood Bank: maximum health restored to each nearby enemy per suck pulse.");
        BloodBankDamageResistance = Config.Bind("BloodBank",
            "AllyDamageResistance", 0.45f,
            "Blood Bank: temporary damage reduction granted to nearby enemies after every successful suck (0.45 = 45%).");
        BloodBankShieldSeconds = Config.Bind("BloodBank",
            "ShieldSeconds", 6f,
            "Blood Bank: duration of the damage-resistance pulse on nearby enemies.");

        PowerLeechRadius = Config.Bind("PowerLeech",
            "Radius", 14f,
            "Power Leech (alternate mutated Tick): radius in metres around the Tick. Equipped-slot batteries use their owner's position; loose batteries use the item's position.");
        PowerLeechDrainPerSecond = Config.Bind("PowerLeech",
            "BatteryPercentPerSecond", 25f,
            "Power Leech: percentage points of battery drained each second from every in-range battery item. Stun or leave the radius to stop it.");

        RailgunSpeedMultiplier = Config.Bind("Railgun",
            "ProjectileSpeedMultiplier", 1.75f,
            "Railgun (mutated Rugrat): multiplier applied to a valuable's velocity after it is thrown.");
        RailgunImpactMultiplier = Config.Bind("Railgun",
            "ImpactDamageMultiplier", 9f,
            "Railgun: player-impact damage multiplier on its charged valuable (vanilla Rugrat uses 5x).");
        RailgunChargeSeconds = Config.Bind("Railgun",
            "ChargeSeconds", 3.5f,
            "Railgun: duration of the charged impact multiplier and projectile trail.");

        BlackoutRadius = Config.Bind("Blackout",
            "DarknessRadius", 16f,
            "Blackout (mutated Robe): radius in which active lights are suppressed while it hunts.");
        BlackoutLightMultiplier = Config.Bind("Blackout",
            "LightIntensityMultiplier", 0.05f,
            "Blackout: remaining fraction of nearby light intensity (0 = total darkness, 1 = unchanged).");
        BlackoutRefreshInterval = Config.Bind("Blackout",
            "RefreshInterval", 0.45f,
            "Blackout: seconds between local light scans. Higher values reduce scanning frequency.");
        BlackoutSpeedMultiplier = Config.Bind("Blackout",
            "PursuitSpeedMultiplier", 1.75f,
            "Blackout: host-side movement speed multiplier while its darkness field is active.");

        AftershockCorridorLength = Config.Bind("Aftershock",
            "ClapCorridorLength", 14f,
            "Aftershock (mutated Loom): length of the corridor trapped between its closing shadow walls.");
        AftershockStartWidth = Config.Bind("Aftershock",
            "ClapStartWidth", 10f,
            "Aftershock: starting gap between the two giant shadow walls.");
        AftershockCloseSeconds = Config.Bind("Aftershock",
            "ClapCloseSeconds", 2.1f,
            "Aftershock: seconds the walls take to close; escape sideways before they meet.");
        AftershockClapDamage = Config.Bind("Aftershock",
            "ClapDamage", 60,
            "Aftershock: damage dealt to players still inside the original corridor at the final clap.");
        AftershockGrabDisableSeconds = Config.Bind("Aftershock",
            "ClapGrabDisableSeconds", 1.8f,
            "Aftershock: time a caught player loses their current grab after the final clap.");
        WesleyAttackCooldown = Config.Bind("WesleyMutations",
            "AttackCooldown", 10f,
            "Base seconds between optional Wesley mutation abilities. Barrage is slightly faster and Effigy slightly slower.");
        WesleyTargetRange = Config.Bind("WesleyMutations",
            "TargetRange", 28f,
            "Maximum distance at which an optional Wesley mutant may begin its special ability.");
        WesleyWarningSeconds = Config.Bind("WesleyMutations",
            "WarningSeconds", 1.5f,
            "Warning time shared by the six optional Wesley mutation abilities.");
        HydroshockRadius = Config.Bind("Hydroshock",
            "WaveRadius", 9f,
            "Maximum radius of each of Hydroshock's three jumpable pressure waves.");
        HydroshockDamage = Config.Bind("Hydroshock",
            "WaveDamage", 24,
            "Damage from each Hydroshock pressure wave. A player can be hit once by each wave.");
        FlashpointRadius = Config.Bind("Flashpoint",
            "BurnRadius", 4.5f,
            "Radius of Flashpoint's warned burn zone at the target's captured position.");
        FlashpointDamage = Config.Bind("Flashpoint",
            "BurnDamage", 55,
            "Damage dealt to players still inside Flashpoint's burn zone.");
        ScramblerRadius = Config.Bind("Scrambler",
            "EmpRadius", 12f,
            "Radius of Scrambler's EMP. Leaving the radius or putting a solid wall between you and it is safe.");
        ScramblerForce = Config.Bind("Scrambler",
            "EmpThrowForce", 18f,
            "Impulse applied to players caught by Scrambler's EMP.");
        ScramblerDamage = Config.Bind("Scrambler",
            "EmpDamage", 45,
            "Damage dealt to exposed players caught by Scrambler's EMP.");
        CrossfireLength = Config.Bind("Crossfire",
            "LaneLength", 18f,
            "Total length of each of Crossfire's two perpendicular lanes; walls clip both ends.");
        CrossfireHalfWidth = Config.Bind("Crossfire",
            "LaneHalfWidth", 0.8f,
            "Damaging half-width of each Crossfire lane.");
        CrossfireDamage = Config.Bind("Crossfire",
            "LaneDamage", 55,
            "Damage dealt once to a player caught in either Crossfire lane.");
        BarrageLength = Config.Bind("Barrage",
            "LaneLength", 32f,
            "Maximum length of each of Barrage's three sequential firing lanes; walls clip each shot.");
        BarrageHalfWidth = Config.Bind("Barrage",
            "LaneHalfWidth", 0.55f,
            "Damaging half-width of each Barrage firing lane.");
        BarrageDamage = Config.Bind("Barrage",
            "BarrageDamage", 50,
            "Damage dealt once to a player caught anywhere in one three-shot Barrage.");
        EffigyEscapeDistance = Config.Bind("Effigy",
            "EscapeDistance", 7f,
            "Distance the cursed player must travel from their captured position before Effigy resolves.");
        EffigyDamage = Config.Bind("Effigy",
            "CurseDamage", 60,
            "Damage dealt if Effigy's target fails to escape the curse circle before the countdown ends.");
        // Revision 1 must run before revision 2. Revision 1 may lower an untouched value, and
        // revision 2 recognises that lowered value and restores it, e.g. MeltdownHeadDamage 75 →
        // 50 → 75. If revision 2 ran first it would set the revision to 2, and revision 1 would
        // then skip itself entirely.
        MigrateBalanceRevision1();
        MigrateBalanceRevision2();
        // ReworkConfiguration binds further entries on the same ConfigFile. The two migrations
        // above only change entries declared in this class.
        ReworkConfiguration.Bind(Config);
        _harmony = new Harmony(Guid);
        // With no arguments, PatchAll scans this assembly for Harmony patch classes and applies
        // them under the plugin GUID.
        _harmony.PatchAll();
        // The optional-mod compatibility code receives the same Harmony instance, so its patches
        // share the plugin's ID. Host sync is installed after all patching.
        OptionalModCompatibility.Initialize(_harmony);
        MutationHostSync.Install();

        // The surge interval and mutant cap are read after both migrations, so the log shows the
        // values actually in effect.
        Log.LogInfo($"{Name} {Version} loaded with 31 built-in mutants and 6 optional Wesley mutants. Surge interval {MutationSurgeInterval.Value}; max mutants per level {MutationMaxMutantsPerLevel.Value} (0 = unlimited). The host's mutation-generation settings control multiplayer; everyone needs this mod and matching attack-tuning settings.");
    }

    /// <summary>
    /// Returns the base multiplier plus completed levels times the per-level bonus, clamped between
    /// 0.1 and the cap. With defaults 2, 0.05 and 3.5, 10 completed levels give 2 + 0.5 = 2.5,
    /// while 40 give 4.0, which is clamped to 3.5. A negative bonus counts as 0, and a cap below
    /// 0.1 is raised to 0.1, so the result is never below 0.1.
    /// </summary>
    public static float CurrentHealthMultiplier()
    {
        // Without a RunManager the level count is 0, so the result is just the clamped base. A
        // negative levelsCompleted is also treated as 0, so the bonus never subtracts health.
        int completed = RunManager.instance != null ? Mathf.Max(0, RunManager.instance.levelsCompleted) : 0;
        return Mathf.Clamp(
            MutationHealthMultiplier.Value + completed * Mathf.Max(0f, MutationHealthBonusPerLevel.Value),
            0.1f,
            Mathf.Max(0.1f, MutationMaxHealthMultiplier.Value));
    }

    /// <summary>
    /// Returns false when the named mutant appears in the host-synced disabled list, and true
    /// otherwise. A null, empty or whitespace-only list enables everything. Each listed item and
    /// the queried name are normalized the same way before comparing, so "big-bang", "BIG BANG" and
    /// "Big Bang" all match. The first match returns false.
    /// </summary>
    internal static bool IsMutationEnabled(string mutantName)
    {
        string disabled = MutationHostSync.Current.DisabledMutants;
        if (string.IsNullOrWhiteSpace(disabled)) return true;
        string normalized = NormalizeMutantName(mutantName);
        // Items may be separated by commas, semicolons or line breaks, so a list pasted one name
        // per line works as well as a comma list. RemoveEmptyEntries drops the pieces between
        // adjacent separators such as ",,".
        foreach (string part in disabled.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            if (NormalizeMutantName(part) == normalized) return false;
        return true;
    }

    /// <summary>
    /// Reduces a name to lower-case letters and digits with accents removed. FormD splits an
    /// accented letter into its base letter plus a combining mark. The mark is skipped as a
    /// non-spacing mark, and any remaining character that is not a letter or digit is dropped. For
    /// example, "Flambé" becomes "flambe" and "House Edge" becomes "houseedge".
    /// </summary>
    private static string NormalizeMutantName(string value)
    {
        StringBuilder builder = new StringBuilder(value.Length);
        string formatted = value.Normalize(NormalizationForm.FormD);
        foreach (char character in formatted)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
            // ToLowerInvariant keeps the result the same whatever the player's system culture is.
            // Culture-sensitive lowering could turn the same name into different strings on
            // different machines.
            if (char.IsLetterOrDigit(character)) builder.Append(char.ToLowerInvariant(character));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Runs only while BalanceRevision is below 1. Each listed entry whose value still equals its
    /// stated old default is replaced by the paired value; any other value is left alone as a user
    /// choice. Autosave is suspended for the batch so the file is written once by the explicit Save
    /// at the end.
    /// </summary>
    private void MigrateBalanceRevision1()
    {
        if (MutationBalanceRevision.Value >= 1) return;
        // Stores the current autosave setting so the exact previous state can be restored
        // afterwards, rather than forcing autosave on.
        bool oldSave = Config.SaveOnConfigSet;
        Config.SaveOnConfigSet = false;
        MigrateOldDefault(MutationHealthMultiplier, 2f, 1.65f);
        MigrateOldDefault(MutationHealthBonusPerLevel, 0.05f, 0.03f);
        MigrateOldDefault(MutationMaxHealthMultiplier, 3.5f, 2.5f);
        MigrateOldDefault(BoomdayFuseTime, 2.5f, 2.75f);
        MigrateOldDefault(BoomdayExplodeCooldown, 4f, 5.5f);
        // Integer entries resolve to the exact-match overload of MigrateOldDefault. Float entries
        // resolve to the tolerance overload.
        MigrateOldDefault(BoomdayCoreDamage, 40, 35);
        MigrateOldDefault(BoomdayBalloonDamage, 20, 15);
        MigrateOldDefault(BoomdayBalloonTouchRadius, 1.3f, 1.15f);
        MigrateOldDefault(MeltdownFastSpeed, 2f, 1.75f);
        MigrateOldDefault(MeltdownHomingForce, 12f, 9f);
        MigrateOldDefault(MeltdownHeadFlightSeconds, 7f, 6.5f);
        MigrateOldDefault(MeltdownHeadDamage, 75, 50);
        MigrateOldDefault(SnatcherDamage, 25, 20);
        MigrateOldDefault(DeadeyeBeamSeconds, 3f, 2.5f);
        MigrateOldDefault(ElsaCountdownSeconds, 3.5f, 4f);
        MigrateOldDefault(ElsaTransformBlastSize, 1.05f, 0.9f);
        MigrateOldDefault(ElsaTransformBlastDamage, 45, 35);
        MigrateOldDefault(BigBangExplosionSize, 1.2f, 1f);
        MigrateOldDefault(BigBangPlayerDamage, 80, 55);
        MigrateOldDefault(BigBangEnemyDamage, 150, 125);
        MigrateOldDefault(GluttonEatRadius, 2.5f, 2.25f);
        MigrateOldDefault(GluttonMaxSwallowed, 12, 8);
        MigrateOldDefault(GluttonHpPerPoint, 25, 10);
        MigrateOldDefault(GluttonDamagePerPoint, 4, 1);
        MigrateOldDefault(GluttonMassPerPoint, 0.6f, 0.4f);
        MigrateOldDefault(AlphaHuntSeconds, 12f, 9f);
        MigrateOldDefault(BelladonnaEchoCount, 4, 3);
        MigrateOldDefault(BelladonnaPrimaryRingRadius, 10f, 9f);
        MigrateOldDefault(BelladonnaEchoInterval, 0.18f, 0.25f);
        MigrateOldDefault(BelladonnaEchoRingRadius, 6f, 4f);
        MigrateOldDefault(BelladonnaAttackDamage, 60, 35);
        MigrateOldDefault(BelladonnaAngerSpeedMultiplier, 2.5f, 1.75f);
        MigrateOldDefault(BelladonnaMemoryMultiplier, 2f, 1.5f);
        MigrateOldDefault(FlambeGrenadeSpeed, 5f, 4.5f);
        MigrateOldDefault(FlambeGrenadeFuse, 3f, 3.5f);
        MigrateOldDefault(SingularityPullRadius, 9f, 8f);
        MigrateOldDefault(SingularityPullForce, 16f, 12f);
        MigrateOldDefault(SingularityOrbitForce, 11f, 9f);
        MigrateOldDefault(SingularityLaunchForce, 18f, 14f);
        MigrateOldDefault(SingularityImpactMultiplier, 7f, 5f);
        MigrateOldDefault(FaultlineEruptionCount, 4, 3);
        MigrateOldDefault(FaultlineEruptionSpacing, 2.1f, 2f);
        MigrateOldDefault(FaultlineCrackWarningSeconds, 0.8f, 1.1f);
        MigrateOldDefault(FaultlineCrackWidth, 0.75f, 0.65f);
        MigrateOldDefault(FaultlineEruptionDamage, 32, 22);
        MigrateOldDefault(KaleidoscopeSweepSeconds, 2.4f, 3f);
        MigrateOldDefault(KaleidoscopeWarningSeconds, 0.65f, 0.9f);
        MigrateOldDefault(KaleidoscopeBladeHalfWidth, 0.6f, 0.55f);
        MigrateOldDefault(KaleidoscopeBladeDamage, 28, 22);
        MigrateOldDefault(ContagionInfectRadius, 9f, 8f);
        MigrateOldDefault(ContagionInfectCount, 3, 2);
        MigrateOldDefault(ContagionTrapSize, 0.9f, 0.75f);
        MigrateOldDefault(ContagionTrapDamage, 35, 22);
        MigrateOldDefault(BloodBankHealRadius, 9f, 8f);
        MigrateOldDefault(BloodBankHealMultiplier, 0.6f, 0.4f);
        MigrateOldDefault(BloodBankMaxHealPerPulse, 20, 12);
        MigrateOldDefault(BloodBankDamageResistance, 0.35f, 0.2f);
        MigrateOldDefault(BloodBankShieldSeconds, 4.5f, 3f);
        MigrateOldDefault(RailgunSpeedMultiplier, 1.65f, 1.45f);
        MigrateOldDefault(RailgunImpactMultiplier, 8f, 6f);
        MigrateOldDefault(RailgunChargeSeconds, 3f, 2.6f);
        MigrateOldDefault(BlackoutRadius, 14f, 12f);
        MigrateOldDefault(BlackoutLightMultiplier, 0.08f, 0.15f);
        MigrateOldDefault(BlackoutRefreshInterval, 0.45f, 0.5f);
        MigrateOldDefault(BlackoutSpeedMultiplier, 1.55f, 1.35f);
        MigrateOldDefault(AftershockCorridorLength, 12f, 10f);
        MigrateOldDefault(AftershockStartWidth, 9f, 8f);
        MigrateOldDefault(AftershockCloseSeconds, 2.1f, 2.6f);
        MigrateOldDefault(AftershockClapDamage, 45, 35);
        MigrateOldDefault(AftershockGrabDisableSeconds, 1.4f, 1f);
        // The revision is raised before Save, so the file records that this step is done and the
        // next launch returns at the first check.
        MutationBalanceRevision.Value = 1;
        Config.SaveOnConfigSet = oldSave;
        Config.Save();
        Log.LogDebug("Processed legacy balance revision 1 compatibility values.");
    }

    /// <summary>
    /// Works the same way as revision 1 but runs only while BalanceRevision is below 2. Many pairs
    /// reverse revision 1, so an untouched value that revision 1 lowered returns to the current
    /// default. BoomdayFuseRange and FaultlineHitCooldown appear only here. Matching is by value,
    /// so any value equal to a listed old number at this point is treated as untouched and
    /// replaced.
    /// </summary>
    private void MigrateBalanceRevision2()
    {
        if (MutationBalanceRevision.Value >= 2) return;
        bool oldSave = Config.SaveOnConfigSet;
        Config.SaveOnConfigSet = false;
        MigrateOldDefault(MutationHealthMultiplier, 1.65f, 2f);
        MigrateOldDefault(MutationHealthBonusPerLevel, 0.03f, 0.05f);
        MigrateOldDefault(MutationMaxHealthMultiplier, 2.5f, 3.5f);
        MigrateOldDefault(BoomdayFuseRange, 4f, 5f);
        // Trace for an old untouched file: revision 1 moves 2.5 to 2.75, and this line then moves
        // 2.75 to 2.25, the current default. A fresh file already at 2.25 matches neither old
        // value and stays.
        MigrateOldDefault(BoomdayFuseTime, 2.75f, 2.25f);
        MigrateOldDefault(BoomdayExplodeCooldown, 5.5f, 3.5f);
        MigrateOldDefault(BoomdayCoreDamage, 35, 55);
        MigrateOldDefault(BoomdayBalloonDamage, 15, 30);
        MigrateOldDefault(BoomdayBalloonTouchRadius, 1.15f, 1.5f);
        MigrateOldDefault(MeltdownFastSpeed, 1.75f, 2f);
        MigrateOldDefault(MeltdownHomingForce, 9f, 12f);
        MigrateOldDefault(MeltdownHeadFlightSeconds, 6.5f, 7f);
        MigrateOldDefault(MeltdownHeadDamage, 50, 75);
        MigrateOldDefault(SnatcherDamage, 20, 45);
        MigrateOldDefault(DeadeyeBeamSeconds, 2.5f, 3f);
        MigrateOldDefault(ElsaCountdownSeconds, 4f, 3.5f);
        MigrateOldDefault(ElsaTransformBlastSize, 0.9f, 1.05f);
        MigrateOldDefault(ElsaTransformBlastDamage, 35, 60);
        MigrateOldDefault(BigBangExplosionSize, 1f, 1.2f);
        MigrateOldDefault(BigBangPlayerDamage, 55, 80);
        MigrateOldDefault(BigBangEnemyDamage, 125, 150);
        MigrateOldDefault(GluttonEatRadius, 2.25f, 2.5f);
        MigrateOldDefault(GluttonMaxSwallowed, 8, 12);
        MigrateOldDefault(GluttonHpPerPoint, 10, 25);
        MigrateOldDefault(GluttonDamagePerPoint, 1, 4);
        MigrateOldDefault(GluttonMassPerPoint, 0.4f, 0.6f);
        MigrateOldDefault(AlphaHuntSeconds, 9f, 15f);
        MigrateOldDefault(BelladonnaEchoCount, 3, 4);
        MigrateOldDefault(BelladonnaPrimaryRingRadius, 9f, 10f);
        MigrateOldDefault(BelladonnaEchoInterval, 0.25f, 0.18f);
        MigrateOldDefault(BelladonnaEchoRingRadius, 4f, 6f);
        MigrateOldDefault(BelladonnaAttackDamage, 35, 60);
        MigrateOldDefault(BelladonnaAngerSpeedMultiplier, 1.75f, 2.5f);
        MigrateOldDefault(BelladonnaMemoryMultiplier, 1.5f, 2f);
        MigrateOldDefault(FlambeGrenadeSpeed, 4.5f, 5f);
        MigrateOldDefault(FlambeGrenadeFuse, 3.5f, 3f);
        MigrateOldDefault(SingularityPullRadius, 8f, 10f);
        MigrateOldDefault(SingularityPullForce, 12f, 18f);
        MigrateOldDefault(SingularityOrbitForce, 9f, 13f);
        MigrateOldDefault(SingularityLaunchForce, 14f, 20f);
        MigrateOldDefault(SingularityImpactMultiplier, 5f, 8f);
        MigrateOldDefault(FaultlineEruptionCount, 3, 4);
        MigrateOldDefault(FaultlineEruptionSpacing, 2f, 2.1f);
        MigrateOldDefault(FaultlineCrackWarningSeconds, 1.1f, 0.8f);
        MigrateOldDefault(FaultlineCrackWidth, 0.65f, 0.75f);
        MigrateOldDefault(FaultlineEruptionDamage, 22, 40);
        MigrateOldDefault(FaultlineHitCooldown, 1.75f, 1.25f);
        MigrateOldDefault(KaleidoscopeSweepSeconds, 3f, 2.4f);
        MigrateOldDefault(KaleidoscopeWarningSeconds, 0.9f, 0.65f);
        MigrateOldDefault(KaleidoscopeBladeHalfWidth, 0.55f, 0.6f);
        MigrateOldDefault(KaleidoscopeBladeDamage, 22, 40);
        MigrateOldDefault(ContagionInfectRadius, 8f, 9f);
        MigrateOldDefault(ContagionInfectCount, 2, 3);
        MigrateOldDefault(ContagionTrapSize, 0.75f, 0.9f);
        MigrateOldDefault(ContagionTrapDamage, 22, 50);
        MigrateOldDefault(BloodBankHealRadius, 8f, 10f);
        MigrateOldDefault(BloodBankHealMultiplier, 0.4f, 0.75f);
        MigrateOldDefault(BloodBankMaxHealPerPulse, 12, 25);
        MigrateOldDefault(BloodBankDamageResistance, 0.2f, 0.45f);
        MigrateOldDefault(BloodBankShieldSeconds, 3f, 6f);
        MigrateOldDefault(RailgunSpeedMultiplier, 1.45f, 1.75f);
        MigrateOldDefault(RailgunImpactMultiplier, 6f, 9f);
        MigrateOldDefault(RailgunChargeSeconds, 2.6f, 3.5f);
        MigrateOldDefault(BlackoutRadius, 12f, 16f);
        MigrateOldDefault(BlackoutLightMultiplier, 0.15f, 0.05f);
        MigrateOldDefault(BlackoutRefreshInterval, 0.5f, 0.45f);
        MigrateOldDefault(BlackoutSpeedMultiplier, 1.35f, 1.75f);
        MigrateOldDefault(AftershockCorridorLength, 10f, 14f);
        MigrateOldDefault(AftershockStartWidth, 8f, 10f);
        MigrateOldDefault(AftershockCloseSeconds, 2.6f, 2.1f);
        MigrateOldDefault(AftershockClapDamage, 35, 60);
        MigrateOldDefault(AftershockGrabDisableSeconds, 1f, 1.8f);
        // Recording revision 2 also makes revision 1 skip on later launches, because that method
        // returns for any value of 1 or more.
        MutationBalanceRevision.Value = 2;
        Config.SaveOnConfigSet = oldSave;
        Config.Save();
        Log.LogInfo("Applied balance revision 2: restored strong defaults and raised underperforming mutants; custom values were preserved.");
    }
    /// <summary>
    /// Replaces the value only on an exact match with the old default, so any customised integer is
    /// kept.
    /// </summary>
    private static void MigrateOldDefault(ConfigEntry<int> entry, int oldValue, int newValue)
    {
        if (entry.Value == oldValue) entry.Value = newValue;
    }

    /// <summary>
    /// Floats are compared within 0.0001 rather than with ==. A value such as 2.1 that was written
    /// to the text file and parsed back still counts as the old default. A value like 2.15 is far
    /// outside the tolerance and is kept as a user change.
    /// </summary>
    private static void MigrateOldDefault(ConfigEntry<float> entry, float oldValue, float newValue)
    {
        if (Mathf.Abs(entry.Value - oldValue) <= 0.0001f) entry.Value = newValue;
    }

    /// <summary>
    /// Finds an enemy setup in two passes over Enemies.AllEnemies. The first pass returns the first
    /// setup whose object name contains the given text, ignoring case. Only if nothing matches does
    /// the second pass look for a setup with a spawn prefab that has componentType anywhere in its
    /// hierarchy, inactive children included. A name match is taken without checking for the
    /// component. Returns null when neither pass finds a setup.
    /// </summary>
    private static EnemySetup? FindEnemySetup(string nameContains, Type componentType)
    {
        foreach (EnemySetup setup in Enemies.AllEnemies)
        {
            if (setup != null && setup.name.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0)
                return setup;
        }
        // Second pass, reached only when no setup name contained the text.
        foreach (EnemySetup setup in Enemies.AllEnemies)
        {
            // Null setups and setups without spawn objects are skipped. Inside the loop, null
            // prefab refs and refs whose Prefab is null are skipped as well.
            if (setup?.spawnObjects == null) continue;
            foreach (PrefabRef prefabRef in setup.spawnObjects)
            {
                GameObject? prefab = prefabRef?.Prefab;
                if (prefab != null && prefab.GetComponentInChildren(componentType, true) != null)
                    return setup;
            }
        }
        return null;
    }

    /// <summary>
    /// Searches Items.AllItems once for a grenade item. An item qualifies when its name or display
    /// name contains "grenade" and its prefab has an ItemGrenade component. The first qualifying
    /// item without a variant keyword wins; if every match is a variant, the first variant seen is
    /// used. The flag is set before the search, so a miss or an exception is not retried and the
    /// cached result, possibly null, is returned from then on.
    /// </summary>
    public static Item? GetGrenadeItem()
    {
        // Local helper that returns true when the lower-cased text contains any of the listed
        // keywords. Such an item can only become the fallback.
        bool IsVariant(string text)
        {
            text = text.ToLowerInvariant();
            return text.Contains("human") || text.Contains("stun") || text.Contains("duct")
                || text.Contains("rubber") || text.Contains("sticky") || text.Contains("shock");
        }

        if (_grenadeSearched) return _grenadeItem;
        _grenadeSearched = true;
        try
        {
            Item? fallback = null;
            foreach (Item item in Items.AllItems)
            {
                if (item == null || item.prefab == null || item.prefab.Prefab == null) continue;
                // The name and display name are joined with a space so one case-insensitive search
                // finds "grenade" in either.
                string tag = item.name + " " + item.itemName;
                if (tag.IndexOf("grenade", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (item.prefab.Prefab.GetComponentInChildren<ItemGrenade>(true) == null) continue;
                // A non-variant match ends the loop at once. A variant is remembered only when no
                // fallback is stored yet, which keeps the first variant in list order.
                if (!IsVariant(tag)) { _grenadeItem = item; break; }
                if (fallback == null) fallback = item;
            }
            // No plain grenade was found, so the first variant is used, or null if there was none.
            if (_grenadeItem == null) _grenadeItem = fallback;
            Log.LogInfo($"[Flambe] grenade item = {(_grenadeItem != null ? _grenadeItem.name : "NOT FOUND")}.");
        }
        catch (Exception e) { Log.LogError($"[Flambe] grenade item lookup error: {e}"); }
        return _grenadeItem;
    }

    /// <summary>
    /// Cached Banger setup. It stays null until a lookup succeeds, so SpawnPackBanger retries a
    /// failed lookup on its next call.
    /// </summary>
    private static EnemySetup? _bangSetup;

    /// <summary>
    /// Spawns one extra Banger at pos. Only the master client or a singleplayer game spawns; other
    /// clients return at once. The setup is found by a name containing "Bang", or failing that by
    /// the EnemyBang component, and is cached once found. A missing setup logs a warning and
    /// exceptions are caught and logged, so a failed spawn does not throw into the caller.
    /// </summary>
    public static void SpawnPackBanger(Vector3 pos)
    {
        try
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (_bangSetup == null) _bangSetup = FindEnemySetup("Bang", typeof(EnemyBang));
            if (_bangSetup == null) { Log.LogWarning("[BigBang] Banger enemy setup not found."); return; }
            Enemies.SpawnEnemy(_bangSetup, pos, Quaternion.identity, false);
        }
        catch (Exception e) { Log.LogError($"[BigBang] spawn error: {e}"); }
    }

    private static SemiLaser? _blasterLaserPrefab;

    /// <summary>
    /// Returns the SemiLaser of the first item whose prefab has an ItemGunLaser with a laser
    /// assigned, caching it. It also copies that prefab's ItemGun range into PhotonBlasterRange.
    /// Unlike the grenade lookup, a miss is not cached, so each call rescans until the item list
    /// contains the laser item. If that prefab has no ItemGun, the range keeps its previous value.
    /// </summary>
    public static SemiLaser? GetPhotonBlasterLaserPrefab()
    {
        // Once the prefab is cached, later calls return it without scanning.
        if (_blasterLaserPrefab != null) return _blasterLaserPrefab;
        try
        {
            foreach (Item item in Items.AllItems)
            {
                GameObject? prefab = item != null && item.prefab != null ? item.prefab.Prefab : null;
                if (prefab == null) continue;
                ItemGunLaser? laser = prefab.GetComponentInChildren<ItemGunLaser>(true);
                if (laser != null && laser.semiLaser != null)
                {
                    _blasterLaserPrefab = laser.semiLaser;
                    ItemGun? gun = prefab.GetComponentInChildren<ItemGun>(true);
                    if (gun != null) PhotonBlasterRange = gun.gunRange;
                    break;
                }
            }
            if (_blasterLaserPrefab == null)
                Log.LogWarning("[Deadeye] Photon Blaster prefab not ready; lookup will retry on the next shot.");
        }
        catch (Exception e) { Log.LogError($"[Deadeye] blaster laser lookup error: {e}"); }
        return _blasterLaserPrefab;
    }

    /// <summary>
    /// Key under which the cloned head is registered. TryGetNetworkPrefabRef checks this key first,
    /// so a prefab already registered under it is reused instead of being built again.
    /// </summary>
    private const string MeltdownHeadPrefabId = "Lorrato/MeltdownExtraHead";
    private static PrefabRef? _meltdownHeadRef;
    /// <summary>
    /// Marks that one build attempt has happened. It is set before the attempt, so a failed build
    /// leaves the reference null and extra heads stay off for the rest of the session.
    /// </summary>
    private static bool _meltdownHeadBuilt;

    /// <summary>
    /// Builds the network prefab for the extra heads once, from the head of the EnemyBombThrower
    /// prefab. The clone is renamed, kept across scene loads, deactivated, stripped of its
    /// EnemyBombThrowerHead component and given a MeltdownExtraHead driver before registration.
    /// Spawned copies are therefore driven by the new component instead of the original head logic.
    /// Returns null when the source head, the registration or the build fails.
    /// </summary>
    public static PrefabRef? GetMeltdownHeadPrefabRef()
    {
        if (_meltdownHeadBuilt) return _meltdownHeadRef;

        // Reuses a registration that already exists under the key and marks the build as done
        // without cloning anything.
        if (NetworkPrefabs.TryGetNetworkPrefabRef(MeltdownHeadPrefabId, out PrefabRef? cached))
        {
            _meltdownHeadBuilt = true;
            _meltdownHeadRef = cached;
            return _meltdownHeadRef;
        }

        _meltdownHeadBuilt = true;
        try
        {
            // The thrower setup is found by a name containing "Bomb" or, failing that, by the
            // EnemyBombThrower component.
            EnemySetup? crewSetup = FindEnemySetup("Bomb", typeof(EnemyBombThrower));
            GameObject? sourceHead = null;
            if (crewSetup?.spawnObjects != null)
            {
                foreach (PrefabRef prefabRef in crewSetup.spawnObjects)
                {
                    GameObject? prefab = prefabRef?.Prefab;
                    if (prefab == null) continue;
                    EnemyBombThrower? thrower = prefab.GetComponentInChildren<EnemyBombThrower>(true);
                    // The first spawn prefab whose thrower has a head assigned supplies the
                    // source, and that head's GameObject is cloned below.
                    if (thrower != null && thrower.head != null) { sourceHead = thrower.head.gameObject; break; }
                }
            }
            if (sourceHead == null)
            {
                Log.LogWarning("[MeltdownCrew] head prefab not found; extra heads disabled.");
                return null;
            }

            // Instantiate copies the head and its children as a new object, so later changes to
            // the clone leave the source prefab as it was.
            GameObject root = UnityEngine.Object.Instantiate(sourceHead);
            root.name = "LorratoMeltdownExtraHead";
            // DontDestroyOnLoad keeps the template alive across level loads, so the registered
            // prefab ref still points at a live object when later levels spawn heads.
            UnityEngine.Object.DontDestroyOnLoad(root);
            // The template is deactivated. Copies made from it start inactive, which is why
            // SpawnMeltdownHead activates each spawned head.
            root.SetActive(false);
            EnemyBombThrowerHead? duplicateHead = root.GetComponent<EnemyBombThrowerHead>();
            // DestroyImmediate removes the component at once rather than at the end of the frame.
            // The registered template therefore never carries both the old head component and the
            // new driver.
            if (duplicateHead != null) UnityEngine.Object.DestroyImmediate(duplicateHead);
            root.AddComponent<MeltdownExtraHead>();
            _meltdownHeadRef = NetworkPrefabs.RegisterNetworkPrefab(MeltdownHeadPrefabId, root);
            if (_meltdownHeadRef == null)
                Log.LogWarning("[MeltdownCrew] RegisterNetworkPrefab returned null; extra heads disabled.");
            else
                Log.LogInfo("[MeltdownCrew] Registered the extra-head network prefab.");
        }
        catch (Exception e) { Log.LogError($"[MeltdownCrew] head prefab build error: {e}"); }
        return _meltdownHeadRef;
    }

    /// <summary>
    /// Spawns one extra head through NetworkPrefabs, activates it and launches it with the given
    /// speed factor and direction. A missing prefab ref, spawned object or driver component each
    /// log a warning and stop the spawn. Exceptions are caught and logged. The first call may build
    /// the prefab through GetMeltdownHeadPrefabRef.
    /// </summary>
    public static void SpawnMeltdownHead(Vector3 pos, Quaternion rot, Vector3 forward, float factor)
    {
        try
        {
            PrefabRef? prefabRef = GetMeltdownHeadPrefabRef();
            if (prefabRef == null) { Log.LogWarning("[MeltdownCrew] no head prefab ref; skipping spawn."); return; }

            GameObject? go = NetworkPrefabs.SpawnNetworkPrefab(prefabRef, pos, rot, 0, null);
            if (go == null) { Log.LogWarning("[MeltdownCrew] SpawnNetworkPrefab returned null."); return; }

            // The copy inherits the template's inactive state, so it is switched on before its
            // driver is launched.
            go.SetActive(true);
            MeltdownExtraHead? head = go.GetComponent<MeltdownExtraHead>();
            if (head == null) { Log.LogWarning("[MeltdownCrew] spawned head has no driver component."); return; }
            head.Launch(factor, forward);
            Log.LogInfo($"[MeltdownCrew] spawned extra head (factor {factor}, active={go.activeSelf}) at {pos}.");
        }
        catch (Exception e) { Log.LogError($"[MeltdownCrew] spawn head error: {e}"); }
    }

    /// <summary>
    /// Starts the chain on the master client or in singleplayer only; a null or empty list, or any
    /// other client, returns without doing anything. The coroutine runs through
    /// MutationSceneRoutines because a static method has no MonoBehaviour to call StartCoroutine
    /// on. The list is enumerated across frames, so the caller should leave it unchanged until the
    /// chain has finished.
    /// </summary>
    public static void StartBalloonChain(List<GameObject> balloons, int damage, GameObject? popEffect, PhotonView? pv)
    {
        if (balloons == null || balloons.Count == 0) return;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        MutationSceneRoutines.Run(BalloonChainRoutine(balloons, damage, popEffect, pv));
    }

    /// <summary>
    /// Pops the balloons in list order, 0.1 s apart. Each live balloon explodes at its current
    /// position, shows the pop effect if one was given, and is destroyed. The wait also follows
    /// null entries and the last balloon, so four balloons pop at 0, 0.1, 0.2 and 0.3 s and the
    /// routine ends at 0.4 s.
    /// </summary>
    private static IEnumerator BalloonChainRoutine(List<GameObject> balloons, int damage, GameObject? popEffect, PhotonView? pv)
    {
        foreach (GameObject balloon in balloons)
        {
            // Balloons already destroyed elsewhere compare equal to null under Unity's object
            // equality, so they are skipped but still take up their 0.1 s slot.
            if (balloon != null)
            {
                Vector3 pos = balloon.transform.position;
                // In multiplayer with a PhotonView, the blast and effect are sent to every client
                // through RPCs, including this host. Otherwise the blast runs locally through
                // ExplodeAuthoritative and the effect is instantiated here. A multiplayer call
                // without a PhotonView takes the local branch.
                if (SemiFunc.IsMultiplayer() && pv != null)
                {
                    // The blast size comes from BoomdayBoyFusion.BalloonBlastSize rather than a
                    // config entry. The damage is the value passed to StartBalloonChain.
                    pv.RPC("BoomdayExplodeRPC", RpcTarget.All, pos, BoomdayBoyFusion.BalloonBlastSize, damage);
                    if (popEffect != null) pv.RPC("BoomdayVfxRPC", RpcTarget.All, pos);
                }
                else
                {
                    FusionShared.ExplodeAuthoritative(pos, BoomdayBoyFusion.BalloonBlastSize, damage, 0, null, null, 1f);
                    if (popEffect != null) UnityEngine.Object.Instantiate(popEffect, pos, Quaternion.identity);
                }
                // The position is read before this Destroy call, so the blast and effect use where
                // the balloon was at the moment it popped.
                UnityEngine.Object.Destroy(balloon);
            }
            yield return new WaitForSeconds(0.1f);
        }
    }

}
