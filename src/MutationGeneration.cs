/*
 * Runs a timed three-blade hazard that turns around a center point and hurts local players it
 * crosses. It also holds the settings and arithmetic that decide how enemies mutate each level.
 * The master client freezes its own mutation settings for the current room and host, and writes
 * them with its tuning snapshot into room custom properties. Guests read and validate that
 * snapshot before using it. A persistent driver calls Tick every frame; Tick resolves the settings
 * and only then flushes pending attachments. MutationRules gives seeded chance and variant picks
 * from an id, and MutationBudget caps the bodies reserved per level and scene.
 */
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

/// <summary>
/// Initialize sets every value that Update, the hit test and OnGUI read. During the warning phase
/// the blades stay still and pulse. After it they rotate through a third of a turn over
/// _sweepSeconds, and the object destroys itself when the sweep ends.
/// </summary>
public sealed class KaleidoscopePrismSweep : MonoBehaviour
{
    private readonly LineRenderer[] _blades = new LineRenderer[3];
    private readonly Material[] _materials = new Material[3];
    /// <summary>
    /// Instance ids of players already damaged, so each player is hurt at most once per sweep.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> _hitPlayers = [];
    private Vector3 _center;
    /// <summary>
    /// _baseAngle is in radians on the XZ plane, measured from +X toward +Z as Atan2 returns it.
    /// </summary>
    private float _baseAngle, _warning, _sweepSeconds, _radius, _halfWidth;
    private int _damage;
    private Enemy _source;
    private float _age;
    private GUIStyle _style;

    private static readonly Color[] BladeColors =
    [
        new Color(0.05f, 1f, 1f),
        new Color(1f, 0.12f, 0.8f),
        new Color(1f, 0.85f, 0.08f)
    ];

    private static readonly int DefaultMask = LayerMask.GetMask("Default");

    public void Initialize(
        Vector3 center,
        Vector3 forward,
        float warning,
        float sweepSeconds,
        float radius,
        float halfWidth,
        int damage,
        Enemy source)
    {
        _center = center;
        // Flattening to the ground plane keeps the angle horizontal. A vertical or zero forward
        // (squared length under 0.01) falls back to world forward, which gives a base angle of
        // pi/2.
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
        forward.Normalize();
        _baseAngle = Mathf.Atan2(forward.z, forward.x);
        _warning = warning;
        _sweepSeconds = sweepSeconds;
        _radius = radius;
        _halfWidth = halfWidth;
        _damage = damage;
        _source = source;

        // If neither shader is found, the blades keep LineRenderer's default material and nothing
        // is created for OnDestroy to free.
        Shader bladeShader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
        for (int index = 0; index < _blades.Length; index++)
        {
            GameObject bladeObject = new($"PrismBlade{index + 1}");
            bladeObject.transform.SetParent(transform, false);
            LineRenderer blade = bladeObject.AddComponent<LineRenderer>();
            _blades[index] = blade;
            blade.useWorldSpace = true;
            blade.positionCount = 2;
            // LineRenderer width is the full width, so the half-width is doubled to match the
            // tolerance used in the hit test.
            blade.widthMultiplier = _halfWidth * 2f;
            blade.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            blade.receiveShadows = false;
            if (bladeShader != null)
            {
                _materials[index] = new Material(bladeShader);
                blade.material = _materials[index];
            }
        }

        FusionShared.SpawnWarningRing(_center, KaleidoscopeFusion.AuraColor, 0.2f, _radius, Mathf.Min(0.8f, _warning));
        // Draws the blades once at their resting angle in the dim pulsing style, so they show
        // before the first Update.
        UpdateBlades(_baseAngle, false);
    }

    private void Update()
    {
        float previousAge = _age;
        _age += Time.deltaTime;
        // Progress stays 0 through the warning and rises linearly to 1. For example, warning 1,
        // sweep 2 and age 2 give (2-1)/2 = 0.5, so the blades have turned a sixth of a circle, or
        // 60 degrees.
        float previousSweep = Mathf.Clamp01((previousAge - _warning) / _sweepSeconds);
        float currentSweep = Mathf.Clamp01((_age - _warning) / _sweepSeconds);
        // Each blade turns 120 degrees, which equals the spacing between blades, so together the
        // three pass over the whole circle once.
        const float turn = Mathf.PI * 2f / 3f;
        float previousAngle = _baseAngle + previousSweep * turn;
        float currentAngle = _baseAngle + currentSweep * turn;
        bool sweeping = currentSweep > 0f;
        UpdateBlades(currentAngle, sweeping);
        // Testing the arc from last frame's angle to this frame's catches players a fast blade
        // would otherwise skip over between frames.
        if (sweeping)
            TestSweptBlades(previousAngle, currentAngle);

        // The last frame still runs the hit test with progress clamped to 1, so the end of the arc
        // is tested before the object is destroyed.
        if (_age >= _warning + _sweepSeconds)
            Destroy(gameObject);
    }

    private void UpdateBlades(float angle, bool active)
    {
        for (int index = 0; index < _blades.Length; index++)
        {
            // Blade index 0, 1 and 2 sit at angle plus 0, 120 and 240 degrees.
            float theta = angle + index / 3f * Mathf.PI * 2f;
            Vector3 direction = new(Mathf.Cos(theta), 0f, Mathf.Sin(theta));
            Vector3 start = _center + Vector3.up * 0.5f;
            // Each blade is cut short at the first Default-layer hit, so it does not draw through
            // walls.
            Vector3 end = Clip(start, direction, _radius);
            LineRenderer blade = _blades[index];
            if (blade == null) continue;
            blade.SetPosition(0, start);
            blade.SetPosition(1, end);
            Color color = BladeColors[index];
            // Active blades are nearly opaque. During the warning, alpha pulses between 0.28 and
            // 0.63 as _age advances.
            color.a = active ? 0.9f : 0.28f + Mathf.Abs(Mathf.Sin(_age * 9f)) * 0.35f;
            blade.startColor = blade.endColor = color;
        }
    }

    private static Vector3 Clip(Vector3 start, Vector3 direction, float distance)
    {
        // Trigger colliders are ignored, so only solid Default-layer geometry stops a blade.
        if (Physics.Raycast(start, direction, out RaycastHit hit, distance, DefaultMask, QueryTriggerInteraction.Ignore))
            return hit.point;
        return start + direction * distance;
    }

    private void TestSweptBlades(float previousAngle, float currentAngle)
    {
        foreach (PlayerAvatar player in FusionShared.AllPlayers())
        {
            // Only players this client counts as local, and not disabled, are tested and hurt
            // here.
            if (player == null || !FusionShared.IsLocalPlayer(player) || FusionShared.IsPlayerDisabled(player)) continue;
            int playerId = player.GetInstanceID();
            if (_hitPlayers.Contains(playerId)) continue;

            Vector3 playerCenter = player.transform.position + Vector3.up * 0.5f;
            // Offsets are measured from the same raised origin the blades start at.
            Vector3 delta = playerCenter - (_center + Vector3.up * 0.5f);
            float vertical = Mathf.Abs(delta.y);
            delta.y = 0f;
            float horizontal = delta.magnitude;
            // Skips players more than 2.3 units above or below the center, players beyond blade
            // reach plus half-width, and players blocked from the center by Default-layer
            // geometry.
            if (vertical > 2.3f || horizontal > _radius + _halfWidth || Physics.Linecast(_center + Vector3.up * 0.5f, playerCenter, DefaultMask, QueryTriggerInteraction.Ignore))
                continue;

            float playerAngle = Mathf.Atan2(delta.z, delta.x);
            // halfAngle is a blade's angular half-width seen at the player's distance. For
            // example, halfWidth 0.5 at distance 1 gives asin(0.5), about 0.52 rad or 30 degrees.
            // A player inside halfWidth of the center uses pi, so any bearing counts.
            float halfAngle = horizontal <= _halfWidth ? Mathf.PI : Mathf.Asin(Mathf.Clamp(_halfWidth / horizontal, 0f, 1f));
            bool covered = false;
            for (int blade = 0; blade < 3; blade++)
            {
                // Each blade's arc is the shared swept arc shifted by that blade's 120-degree
                // offset, the same offsets UpdateBlades draws.
                float offset = blade / 3f * Mathf.PI * 2f;
                if (AttackGeometry.AngleInPositiveSweep(playerAngle, previousAngle + offset, currentAngle + offset, halfAngle))
                {
                    covered = true;
                    break;
                }
            }
            if (!covered) continue;

            // Recording the player first means later frames skip them while the sweep continues.
            _hitPlayers.Add(playerId);
            FusionShared.HurtOwnedPlayer(player, _damage, _center, _source);
            FusionShared.SpawnWarningRing(
                FusionShared.ProjectToGround(player.transform.position),
                Color.white, 1.25f, 0.1f, 0.28f);
        }
    }

    private void OnGUI()
    {
        PlayerAvatar? local = null;
        foreach (PlayerAvatar player in FusionShared.AllPlayers())
        {
            if (player != null && FusionShared.IsLocalPlayer(player))
            {
                local = player;
                break;
            }
        }

        // Text shows only while the local player is within radius plus 2 units of the center,
        // measured in 3D. Squared lengths avoid a square root.
        if (local == null || (local.transform.position - _center).sqrMagnitude > (_radius + 2f) * (_radius + 2f))
            return;

        // Built lazily and reused, because GUI.skin may only be read inside OnGUI.
        _style ??= new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.UpperCenter,
            fontSize = 22,
            fontStyle = FontStyle.Bold
        };
        _style.normal.textColor = _age < _warning ? Color.yellow : KaleidoscopeFusion.AuraColor;
        string text = _age < _warning
            ? "PRISM OPENING — MOVE BETWEEN THE 3 BLADES"
            : "PRISM SWEEP — STAY BETWEEN THE BLADES";
        GUI.Label(FusionShared.HudRect(2, 720f), text, _style);
    }

    private void OnDestroy()
    {
        // Materials made with new Material are not freed with the GameObject, so they are
        // destroyed here.
        foreach (Material? material in _materials)
        {
            if (material != null)
                Destroy(material);
        }
    }
}

/// <summary>
/// Immutable set of rules for mutant generation, tagged with the actor number of the host it
/// belongs to. It converts to and from a flat object array stored in a room property.
/// </summary>
internal sealed class MutationGenerationSettings
{
    /// <summary>
    /// First wire element. TryFromWire rejects any snapshot carrying a different value.
    /// </summary>
    internal const int WireVersion = 1;

    internal readonly int HostActor;
    internal readonly float ChancePerLevel;
    internal readonly float MaxChance;
    internal readonly int MaxMutantsPerLevel;
    internal readonly int SurgeInterval;
    internal readonly string DisabledMutants;

    internal MutationGenerationSettings(
        int hostActor,
        float chancePerLevel,
        float maxChance,
        int maxMutantsPerLevel,
        int surgeInterval,
        string? disabledMutants)
    {
        HostActor = hostActor;
        ChancePerLevel = chancePerLevel;
        MaxChance = maxChance;
        MaxMutantsPerLevel = maxMutantsPerLevel;
        SurgeInterval = surgeInterval;
        // A null list becomes empty, so comparison and the wire form always hold a string.
        DisabledMutants = disabledMutants ?? "";
    }

    /// <summary>
    /// Element order must match the indexes TryFromWire reads.
    /// </summary>
    internal object[] ToWire() =>
    [
        WireVersion, HostActor, ChancePerLevel, MaxChance,
        MaxMutantsPerLevel, SurgeInterval, DisabledMutants
    ];

    internal static bool TryFromWire(object? raw, int expectedHostActor, out MutationGenerationSettings? settings)
    {
        settings = null;
        // Requires exactly seven parts, the matching version, a positive actor equal to the
        // expected host, finite chances, and a non-negative cap and interval. A snapshot left by
        // an earlier host fails the actor check, so it is never adopted.
        if (raw is not object[] parts || parts.Length != 7 ||
            parts[0] is not int version || version != WireVersion ||
            parts[1] is not int hostActor || hostActor <= 0 || hostActor != expectedHostActor ||
            parts[2] is not float chancePerLevel || float.IsNaN(chancePerLevel) || float.IsInfinity(chancePerLevel) ||
            parts[3] is not float maxChance || float.IsNaN(maxChance) || float.IsInfinity(maxChance) ||
            parts[4] is not int maxMutantsPerLevel || maxMutantsPerLevel < 0 ||
            parts[5] is not int surgeInterval || surgeInterval < 0 ||
            parts[6] is not string disabledMutants)
            return false;

        settings = new MutationGenerationSettings(
            hostActor, chancePerLevel, maxChance, maxMutantsPerLevel, surgeInterval, disabledMutants);
        return true;
    }

    /// <summary>
    /// HostActor is not compared, so settings built with any actor can be checked against a
    /// received snapshot. Floats must match exactly and the disabled list ordinally.
    /// </summary>
    internal bool SameRulesAs(MutationGenerationSettings? other) =>
        other != null &&
        ChancePerLevel == other.ChancePerLevel &&
        MaxChance == other.MaxChance &&
        MaxMutantsPerLevel == other.MaxMutantsPerLevel &&
        SurgeInterval == other.SurgeInterval &&
        string.Equals(DisabledMutants, other.DisabledMutants, System.StringComparison.Ordinal);
}

/// <summary>
/// Decides which generation settings apply. Outside a room it uses local config; on the master
/// client, a frozen copy of its own config that it publishes; on a guest, only the current host's
/// validated snapshot. Cached state is keyed on the room object and host actor.
/// </summary>
internal static class MutationHostSync
{
    internal const string RoomPropertyKey = "com.lorrato.repomutations.generation.v1";
    internal const string ReworkPropertyKey = "com.lorrato.repomutations.rework.v1";

    private static Photon.Realtime.Room? _room;
    private static int _hostActor;
    /// <summary>
    /// _hostFrozen is captured once per room and host, so config edits on the host do not change
    /// rules mid-room. _effective is what Current returns.
    /// </summary>
    private static MutationGenerationSettings? _hostFrozen;
    private static MutationGenerationSettings? _effective;
    private static float _nextPublishAttempt;
    private static bool _loggedHostRules;
    private static bool _loggedGuestRules;
    private static bool _loggedLocalDifference;
    private static bool _loggedGuestRework;
    private static MutationHostSyncDriver? _driver;
    /// <summary>
    /// Local tuning saved before a host's values overwrite it. It is null while local values are in
    /// force.
    /// </summary>
    private static float[]? _localRework;

    internal static void Install()
    {
        // Removing the handler first keeps repeated Install calls from subscribing it twice.
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        EnsureDriver();
    }

    private static void OnSceneLoaded(UnityEngine.SceneManagement.Scene _, UnityEngine.SceneManagement.LoadSceneMode __)
    {
        EnsureDriver();
    }

    private static void EnsureDriver()
    {
        // Unity's null check also treats a destroyed driver as missing, so a new one is created
        // after destruction.
        if (_driver != null) return;
        GameObject driverObject = new("REPO Mutant Enemies host settings");
        Object.DontDestroyOnLoad(driverObject);
        _driver = driverObject.AddComponent<MutationHostSyncDriver>();
        Plugin.Log.LogInfo("[Mutation Sync] Persistent room-settings driver ready.");
    }

    /// <summary>
    /// Before any resolution, or while a guest waits for the host snapshot, this falls back to
    /// local settings with actor 0.
    /// </summary>
    internal static MutationGenerationSettings Current =>
        _effective ?? Local(0);

    internal static bool TryGet(out MutationGenerationSettings settings)
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
        {
            // Offline play always succeeds with local settings.
            ResetRoom();
            settings = Local(0);
            _effective = settings;
            return true;
        }

        Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
        // 0 when no master client is known, which makes this call return false below.
        int hostActor = PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0;
        // A host migration is treated like a new room: settings and log flags cached for the old
        // host are discarded and local tuning is restored.
        if (!ReferenceEquals(_room, room) || _hostActor != hostActor)
        {
            _room = room;
            _hostActor = hostActor;
            _hostFrozen = null;
            _effective = null;
            _nextPublishAttempt = 0f;
            _loggedHostRules = false;
            _loggedGuestRules = false;
            _loggedLocalDifference = false;
            _loggedGuestRework = false;
            RestoreLocalRework();
        }

        if (hostActor <= 0)
        {
            settings = null!;
            return false;
        }

        if (PhotonNetwork.IsMasterClient)
        {
            // The host freezes on its first call and then calls Publish every time. Publish skips
            // unchanged snapshots and throttles writes.
            _hostFrozen ??= Local(hostActor);
            settings = _hostFrozen;
            _effective = settings;
            Publish(room, settings);
            return true;
        }

        if (room.CustomProperties.TryGetValue(RoomPropertyKey, out object raw) &&
            MutationGenerationSettings.TryFromWire(raw, hostActor, out settings))
        {
            _effective = settings;
            // The host's rework values replace the local ones while this room and host last.
            if (room.CustomProperties.TryGetValue(ReworkPropertyKey, out object rework) && rework is float[] values)
            {
                // Only the first overwrite saves local values, so a later restore returns to this
                // player's own tuning and not to an earlier host's.
                _localRework ??= ReworkRules.Snapshot();
                if (ReworkRules.ApplySnapshot(values) && !_loggedGuestRework)
                {
                    _loggedGuestRework = true;
                    Plugin.Log.LogInfo($"[Mutation Sync] Using host {hostActor}'s attack-tuning values.");
                }
            }
            if (!_loggedGuestRules)
            {
                _loggedGuestRules = true;
                Plugin.Log.LogInfo(
                    $"[Mutation Sync] Using host {hostActor}'s level cap {settings!.MaxMutantsPerLevel}, " +
                    $"surge interval {settings.SurgeInterval}, chance {settings.ChancePerLevel}, " +
                    $"max chance {settings.MaxChance} and disabled-mutant list.");
            }

            // Compares against the current local config on each call until a difference has been
            // logged once.
            if (!_loggedLocalDifference && !settings!.SameRulesAs(Local(hostActor)))
            {
                _loggedLocalDifference = true;
                Plugin.Log.LogInfo(
                    "[Mutation Sync] Local mutation-generation settings differ; the host's settings take precedence for this room.");
            }

            return true;
        }

        // Never inherit a previous host after a migration; wait until the
        // current host's snapshot lands.
        _effective = null;
        settings = null!;
        return false;
    }

    private static MutationGenerationSettings Local(int actor) => new(
        actor,
        Plugin.MutationChancePerLevel.Value,
        Plugin.MutationMaxChance.Value,
        Mathf.Max(0, Plugin.MutationMaxMutantsPerLevel.Value),
        Mathf.Max(0, Plugin.MutationSurgeInterval.Value),
        Plugin.MutationDisabledMutants.Value ?? "");

    private static void Publish(Photon.Realtime.Room room, MutationGenerationSettings settings)
    {
        // Nothing is written while the room already holds equal rules for this host. The rework
        // snapshot is not part of that check.
        if (room.CustomProperties.TryGetValue(RoomPropertyKey, out object raw) &&
            MutationGenerationSettings.TryFromWire(raw, settings.HostActor, out MutationGenerationSettings? existing) &&
            existing!.SameRulesAs(settings))
            return;

        // Writes are at least 2 seconds apart in real time. For example, an attempt at 10.0 s
        // allows the next at 12.0 s.
        if (Time.realtimeSinceStartup < _nextPublishAttempt) return;
        _nextPublishAttempt = Time.realtimeSinceStartup + 2f;

        ExitGames.Client.Photon.Hashtable properties = new()
        {
            { RoomPropertyKey, settings.ToWire() },
            { ReworkPropertyKey, ReworkRules.Snapshot() }
        };
        if (room.SetCustomProperties(properties) && !_loggedHostRules)
        {
            _loggedHostRules = true;
            Plugin.Log.LogInfo(
                $"[Mutation Sync] Host published level cap {settings.MaxMutantsPerLevel}, " +
                $"surge interval {settings.SurgeInterval} and mutation-selection settings for this room.");
        }
    }

    private static void ResetRoom()
    {
        // Returns early when no room was tracked, so per-frame offline calls do not keep clearing
        // pending attachments.
        if (_room == null) return;
        _room = null;
        _hostActor = 0;
        _hostFrozen = null;
        _effective = null;
        _loggedHostRules = false;
        _loggedGuestRules = false;
        _loggedLocalDifference = false;
        _loggedGuestRework = false;
        RestoreLocalRework();
        MutationAttach.ClearPending();
    }

    private static void RestoreLocalRework()
    {
        // Saved values are dropped only after ApplySnapshot reports success, so a failed restore
        // is tried again at the next reset.
        if (_localRework != null && ReworkRules.ApplySnapshot(_localRework)) _localRework = null;
    }

    internal static void Tick()
    {
        // Pending attachments wait until settings resolve, so guests hold them until the host
        // snapshot arrives.
        if (TryGet(out _)) MutationAttach.FlushPending();
    }
}

internal sealed class MutationHostSyncDriver : MonoBehaviour
{
    private void Update() => MutationHostSync.Tick();
}

internal static class MutationRules
{
    /// Every interval-th displayed level is a surge level; interval 0 disables the surge.
    public static bool IsSurge(int displayedLevel, int interval) =>
        displayedLevel > 0 && interval > 0 && displayedLevel % interval == 0;

    /// <summary>
    /// Surge levels force chance 1; other levels grow linearly up to the cap. With level 4,
    /// interval 5, 0.1 per level and cap 0.35, the result is min(0.4, 0.35) = 0.35. Level 5 in the
    /// same setup gives 1.
    /// </summary>
    public static float Chance(int displayedLevel, int interval, float perLevel, float cap) =>
        IsSurge(displayedLevel, interval) ? 1f : System.Math.Min(displayedLevel * perLevel, cap);

    /// Pure, deterministically-seeded roll in [0, 1).
    public static float Roll(int id, uint salt)
    {
        // Mixes id and salt through multiply and xor-shift steps, with unchecked wrapping on
        // overflow. The low 24 bits divided by 2^24 give a value in [0, 1), and the same inputs
        // always give the same value.
        int h = (id ^ (int)salt) * unchecked((int)0x9E3779B1);
        h = (h ^ ((int)((uint)h >> 13))) * unchecked((int)0x9E3779B1);
        return ((h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777216f;
    }

    /// <summary>
    /// Returns 0 when neither variant is enabled and the only enabled one when just one is. When
    /// both are enabled it makes a seeded 50/50 pick, so a given id always gets the same variant.
    /// </summary>
    public static int HunterVariant(int id, bool deadeyeEnabled, bool ricochetEnabled)
    {
        if (!deadeyeEnabled) return ricochetEnabled ? 2 : 0;
        if (!ricochetEnabled) return 1;
        return Roll(id, 0xA1C0C4E7u) < 0.5f ? 2 : 1;
    }

    public static int TickVariant(int id, bool bloodBankEnabled, bool powerLeechEnabled)
    {
        // Same pattern as HunterVariant with a different salt, so an id's pick here need not match
        // its hunter pick.
        if (!bloodBankEnabled) return powerLeechEnabled ? 2 : 0;
        if (!powerLeechEnabled) return 1;
        return Roll(id, 0x71CBA771u) < 0.5f ? 2 : 1;
    }

    /// <summary>
    /// Only the authority explodes, and only when the removal was not manual.
    /// </summary>
    public static bool ShouldExplodeBalloonRemoval(bool manualRemove, bool isAuthority) =>
        isAuthority && !manualRemove;
}

/// <summary>
/// Tracks bodies reserved per enemy id for one level in one scene.
/// </summary>
internal sealed class MutationBudget
{
    private readonly System.Collections.Generic.Dictionary<int, int> reservations = new();
    private int level = -1;
    /// <summary>
    /// Starts at values a normal level number and scene handle will not match, so the first
    /// BeginLevel call starts a fresh count.
    /// </summary>
    private int sceneHandle = int.MinValue;

    internal int Used { get; private set; }

    internal void BeginLevel(int displayedLevel, int currentSceneHandle)
    {
        // Repeat calls for the same level and scene keep reservations. A new scene with the same
        // level number still resets.
        if (level == displayedLevel && sceneHandle == currentSceneHandle) return;
        level = displayedLevel;
        sceneHandle = currentSceneHandle;
        reservations.Clear();
        Used = 0;
    }

    internal bool TryReserve(int id, int bodies, int maximum)
    {
        // Reserving an id again succeeds without counting it twice, even with a different body
        // count.
        if (reservations.ContainsKey(id)) return true;
        bodies = System.Math.Max(1, bodies);
        maximum = System.Math.Max(0, maximum);
        // A maximum of 0 means no cap. Testing Used > maximum - bodies avoids overflowing Used +
        // bodies. For example, maximum 5, Used 4 and bodies 2 give 4 > 3, so the reservation is
        // rejected.
        if (maximum != 0 && (bodies > maximum || Used > maximum - bodies)) return false;
        reservations.Add(id, bodies);
        // Saturates at int.MaxValue, which can only happen when there is no cap.
        Used = Used > int.MaxValue - bodies ? int.MaxValue : Used + bodies;
        return true;
    }

    /// <summary>
    /// Budgets without a cap report int.MaxValue remaining.
    /// </summary>
    internal int Remaining(int maximum) =>
        maximum > 0 ? System.Math.Max(0, maximum - Used) : int.MaxValue;
}
