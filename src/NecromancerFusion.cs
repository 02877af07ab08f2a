/*
 * Gives an enemy summoned minions and a one-time revival ritual. The host alone decides when to
 * cast, trim, sync positions and start or end the ritual. Each change goes out through Send as a
 * numbered message, and Receive applies it to the shared summon table, so the host's own summons
 * exist only once Receive has handled them. During the ritual, three Harmony patches redirect
 * damage, freeze the head grabber's AI and reset revival on respawn. SpectralSummon objects then
 * fly, grab or stand as the ritual target, and each machine damages only its local player.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Lorrato.MergedEnemyMod;

/// <summary>
/// While the ritual is pending, returning false skips the original Hurt, so no damage lands; any
/// positive hit instead ends the ritual for good through BreakRitual.
/// </summary>
[HarmonyPatch(typeof(EnemyHealth), "Hurt")]
internal static class NecromancerRitualDamagePatch
{
    private static bool Prefix(EnemyHealth __instance, int _damage)
    {
        var fusion = ReworkAccess.Find<NecromancerFusion>(__instance);
        if (fusion == null || !fusion.Ritual) return true;
        if (_damage > 0) fusion.BreakRitual();
        return false;
    }
}

/// <summary>
/// Runs after each spawn so every new life gets its revival back and waits 3 seconds before its
/// first cast.
/// </summary>
[HarmonyPatch(typeof(EnemyHealth), "OnSpawn")]
internal static class NecromancerLifePatch
{
    private static void Postfix(EnemyHealth __instance)
    {
        ReworkAccess.Find<NecromancerFusion>(__instance)?.NewLife();
    }
}

/// <summary>
/// Returning false during the ritual skips the grabber's own Update, so its AI stays idle while the
/// enemy is frozen.
/// </summary>
[HarmonyPatch(typeof(EnemyHeadGrabber), "Update")]
internal static class NecromancerRitualAiPatch
{
    private static bool Prefix(EnemyHeadGrabber __instance) =>
        __instance.GetComponent<NecromancerFusion>()?.Ritual != true;
}

public sealed class NecromancerFusion : ReworkedMutation
{
    /// <summary>
    /// One revival per life; its Pending flag is what Ritual reports.
    /// </summary>
    private readonly ReworkRevival _revival = new ReworkRevival();
    /// <summary>
    /// Summons by id, with entries added and removed only in Receive; kind 0 is a skull, 1 a hand,
    /// 2 the ritual target.
    /// </summary>
    private readonly Dictionary<int, SpectralSummon> _summons = new Dictionary<int, SpectralSummon>();
    /// <summary>
    /// The host takes new ids from Next, and Receive calls Observe so the counter stays past every
    /// id already seen.
    /// </summary>
    private readonly ReworkSequence _summonIds = new ReworkSequence();
    private EnemyHeadGrabber _grabber;
    /// <summary>
    /// Cast, revive and sync deadlines, all in ReworkAccess.Now seconds.
    /// </summary>
    private double _castAt;
    private double _reviveAt;
    private double _syncAt;
    /// <summary>
    /// Set only while BreakRitual runs Death, so a TryRevive reached during that call refuses.
    /// </summary>
    private bool _finalDeath;
    private Vector3 _deathDirection;
    internal static readonly Color AuraColor = new Color(0.5f, 0.08f, 0.85f);

    internal bool Ritual => _revival.Pending;
    /// <summary>
    /// Reads the grabber's private fields by reflection; when a head is held, summon limits rise
    /// and the cast interval shortens.
    /// </summary>
    private bool Equipped => ReworkAccess.Read(_grabber, "headTargetActive", false) &&
                             ReworkAccess.Read<PlayerDeathHead>(_grabber, "headTarget") != null;

    private void Awake()
    {
        _grabber = GetComponent<EnemyHeadGrabber>();
        Setup(AuraColor);
        _castAt = ReworkAccess.Now + 3;
    }

    protected override void Update()
    {
        base.Update();
        // Only the host runs the logic below; clients change state only through Receive.
        if (!Host) return;
        if (!Living)
        {
            // A dead enemy keeps sending 7 until the table is empty, clearing summons on every
            // machine.
            if (_summons.Count > 0) Send(7);
            return;
        }
        if (Ritual)
        {
            // The freezes last 0.15 seconds and are renewed every frame, so the body stays still
            // for the whole ritual.
            if (Enemy != null) { FusionShared.FreezeAgent(Enemy); Enemy.Freeze(0.15f); }
            if (Body?.rb != null) Body.OverrideKinematic(0.15f);
            // _reviveAt comes from the start message's time, so the deadline is the same on every
            // machine; the enemy returns with half of Health.health, at least 1, and waits 2
            // seconds to cast.
            if (ReworkAccess.Now >= _reviveAt)
            {
                Send(6);
                if (Health != null) FusionShared.SetHealthCurrent(Health,
                    Mathf.Max(1, Health.health / 2));
                _castAt = ReworkAccess.Now + 2;
            }
            return;
        }
        if (Stunned)
        {
            // A stun dismisses all summons and pushes the next cast 2 seconds past the stun.
            if (_summons.Count > 0) Send(7);
            _castAt = ReworkAccess.Now + 2;
            return;
        }

        var skulls = new List<int>();
        var hands = new List<int>();
        foreach (var pair in _summons)
        {
            if (pair.Value == null) continue;
            // Kind 2 falls in neither list, so the ritual target is never trimmed.
            if (pair.Value.Kind == 0) skulls.Add(pair.Key); else if (pair.Value.Kind == 1) hands.Add(pair.Key);
        }
        // If the held head is lost, the limits drop (skulls 5 to 3, hands 3 to 2), and Trim
        // removes the surplus at once.
        Trim(skulls, ReworkRules.SkullLimit(Equipped));
        Trim(hands, ReworkRules.HandLimit(Equipped));

        if (ReworkAccess.Now >= _castAt)
        {
            var nearby = FusionShared.PlayersInRadius(transform.position, 18);
            // Keeps only players within 18 units who can be seen from 1 unit above the enemy to
            // their chest.
            nearby.RemoveAll(player => !ReworkAccess.Clear(transform.position + Vector3.up, ReworkAccess.Chest(player), Root));
            if (nearby.Count > 0)
            {
                _castAt = ReworkAccess.Now + (Equipped ? 7 : 9);
                // Only empty slots are filled. Skull i sits 1.4 up, shifted (i % 3 - 1) * 0.6
                // sideways, and aims at nearby[i % count]: with 3 skulls and 2 players the targets
                // are 0, 1, 0.
                for (int i = skulls.Count; i < ReworkRules.SkullLimit(Equipped); i++)
                    Spawn(0, transform.position + Vector3.up * 1.4f + transform.right * (i % 3 - 1) * 0.6f, nearby[i % nearby.Count]);
                // Each hand appears on the floor beside its target, 0.6 units to the enemy's right
                // for even i and to the left for odd i.
                for (int i = hands.Count; i < ReworkRules.HandLimit(Equipped); i++)
                    Spawn(1, ReworkAccess.Floor(nearby[i % nearby.Count].transform.position + transform.right * (i % 2 == 0 ? 0.6f : -0.6f)), nearby[i % nearby.Count]);
            }
        }
        if (ReworkAccess.Now >= _syncAt && _summons.Count > 0)
        {
            // Sends summon positions about eight times a second; clients only lerp toward them.
            _syncAt = ReworkAccess.Now + 0.12;
            var ids = new List<int>();
            var points = new List<Vector3>();
            foreach (var pair in _summons)
                if (pair.Value != null) { ids.Add(pair.Key); points.Add(pair.Value.transform.position); }
            Send(3, points.ToArray(), ids.ToArray());
        }
    }

    /// <summary>
    /// Sorting puts the newest ids last, so the newest summons are the ones removed.
    /// </summary>
    private void Trim(List<int> ids, int limit)
    {
        ids.Sort();
        while (ids.Count > limit) { Remove(ids[ids.Count - 1]); ids.RemoveAt(ids.Count - 1); }
    }

    /// <summary>
    /// Message 1 carries the position and [new id, kind, target player id, or 0 for none].
    /// </summary>
    private void Spawn(int kind, Vector3 position, PlayerAvatar target) =>
        Send(1, new[] { position }, new[] { _summonIds.Next(), kind,
            target != null ? ReworkAccess.PlayerId(target) : 0 });

    /// <summary>
    /// Only sends the removal request; the table entry goes when Receive handles message 2.
    /// </summary>
    internal void Remove(int id) { if (Host && _summons.ContainsKey(id)) Send(2, null, new[] { id }); }

    /// <summary>
    /// Returns true if a ritual is already running or has just begun. Returns false on a client,
    /// when disabled, during a final death, or once this life's revival is used.
    /// </summary>
    internal bool TryRevive(Vector3 direction)
    {
        if (!Host || !isActiveAndEnabled || _finalDeath) return false;
        if (Ritual) return true;
        if (!_revival.Begin()) return false;
        _deathDirection = direction;
        // The enemy drops to 1 health, releases any held head, announces the ritual and places the
        // ritual target 1.2 units above the floor.
        if (Health != null) FusionShared.SetHealthCurrent(Health, 1);
        _grabber.DeathHeadRelease();
        Send(5);
        Spawn(2, ReworkAccess.Floor(transform.position) + Vector3.up * 1.2f, null);
        return true;
    }

    internal void BreakRitual()
    {
        // Ends the ritual with message 6, sets health to 0 and calls the private Death method with
        // the stored direction; the finally block clears _finalDeath even if Death throws.
        if (!Host || !Ritual || Health == null) return;
        Send(6);
        _finalDeath = true;
        FusionShared.SetHealthCurrent(Health, 0);
        try { ReworkAccess.Call(Health, "Death", _deathDirection); }
        finally { _finalDeath = false; }
    }

    internal void NewLife() { _revival.NewLife(); _castAt = ReworkAccess.Now + 3; }

    protected override void Receive(int kind, Vector3[] points, int[] ids, double time, float value)
    {
        // A repeated create for an existing id is ignored; ids holds id, kind and target in that
        // order.
        if (kind == 1 && ids.Length == 3 && points.Length == 1 && !_summons.ContainsKey(ids[0]))
        {
            _summonIds.Observe(ids[0]);
            var summon = Effect<SpectralSummon>("Necromancer spectral summon");
            _summons[ids[0]] = summon;
            summon.Initialize(this, ids[0], ids[1], ids[2], points[0], time);
        }
        if (kind == 2 && ids.Length == 1)
        {
            if (_summons.TryGetValue(ids[0], out var old) && old != null) Object.Destroy(old.gameObject);
            _summons.Remove(ids[0]);
        }
        // Only clients take synced positions; the host moves its skulls directly.
        if (kind == 3 && ids.Length == points.Length && !Host)
            for (int i = 0; i < ids.Length; i++)
                if (_summons.TryGetValue(ids[i], out var summon) && summon != null)
                    summon.NetworkPosition = points[i];
        if (kind == 5)
        {
            // Begin returns false on a client whose revival is already marked used, but Pending is
            // then already set; the deadline is three seconds after the message time.
            _revival.Begin(); _reviveAt = time + 3;
            ClearEffects(); _summons.Clear();
            ReworkVisual.Burst(transform.position, AuraColor, 2);
        }
        if (kind == 6)
        {
            // Resolve keeps the revival marked used, so a second death in this life cannot start
            // another ritual.
            _revival.Resolve(); ClearEffects(); _summons.Clear();
            ReworkVisual.Burst(transform.position, Color.white, 2);
        }
        if (kind == 7) { ClearEffects(); _summons.Clear(); }
    }

    /// <summary>
    /// Ends any pending ritual but leaves the revival used until NewLife runs.
    /// </summary>
    protected override void OnDisable() { base.OnDisable(); _summons.Clear(); _revival.Resolve(); }
}

/// <summary>
/// A summon built at runtime from primitives; it follows its source enemy's state and is destroyed
/// locally when that enemy dies or is stunned outside the ritual.
/// </summary>
public sealed class SpectralSummon : MonoBehaviour
{
    /// <summary>
    /// Limits skull hits per player by a cooldown.
    /// </summary>
    private readonly ReworkHitGate _hits = new ReworkHitGate();
    /// <summary>
    /// Time each player was first caught by this hand; only that first contact deals damage.
    /// </summary>
    private readonly Dictionary<int, double> _grabs = new Dictionary<int, double>();
    private NecromancerFusion _source;
    private int _id, _target;
    internal int Kind;
    internal Vector3 NetworkPosition;
    private double _start;
    private Vector3 _previous;

    internal void Initialize(NecromancerFusion source, int id, int kind, int target, Vector3 position, double time)
    {
        _source = source; _id = id; Kind = kind; _target = target; _start = time;
        gameObject.layer = LayerMask.NameToLayer("PhysGrabObject");
        transform.position = NetworkPosition = _previous = position;
        var color = kind == 2 ? Color.white : NecromancerFusion.AuraColor;
        var hitTarget = gameObject.AddComponent<ReworkTarget>();
        hitTarget.HitPoints = kind == 2 ? 25 : 20;
        hitTarget.Radius = 0.45f;
        // Breaking the ritual target kills the enemy for good; breaking any other summon just
        // removes it.
        hitTarget.Broken = () => { if (Kind == 2) source.BreakRitual(); else source.Remove(_id); };
        var collider = gameObject.AddComponent<SphereCollider>(); collider.radius = 0.35f; hitTarget.Hitbox = collider;
        var body = gameObject.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false;
        if (kind == 1)
        {
            ReworkVisual.Shape(transform, PrimitiveType.Cube, position,
                new Vector3(0.45f, 0.2f, 0.4f), color);
            // Four finger capsules at x offsets -0.195, -0.065, 0.065 and 0.195 above the palm
            // cube.
            for (int i = 0; i < 4; i++)
                ReworkVisual.Shape(transform, PrimitiveType.Capsule,
                    position + new Vector3((i - 1.5f) * 0.13f, 0.25f, 0), new Vector3(0.1f, 0.25f, 0.1f), color);
        }
        else
        {
            ReworkVisual.Shape(transform, PrimitiveType.Sphere, position,
                Vector3.one * 0.6f, color);
            for (int side = -1; side <= 1; side += 2)
                ReworkVisual.Shape(transform, PrimitiveType.Sphere, position + new Vector3(side * 0.13f, 0.06f, 0.25f),
                    Vector3.one * 0.13f, Color.black);
            ReworkVisual.Shape(transform, PrimitiveType.Cube, position + new Vector3(0, -0.17f, 0.17f),
                new Vector3(0.3f, 0.15f, 0.25f), Color.white);
        }
        // Hands get a wider warning ring (1.1 against 0.6) to match their larger grab radius.
        FusionShared.SpawnWarningRing(position, color, 0.1f, kind == 1 ? 1.1f : 0.6f, 1f);
    }

    private void Update()
    {
        if (_source == null || !_source.Living || (_source.Stunned && !_source.Ritual)) { Destroy(gameObject); return; }
        var age = (float)(ReworkAccess.Now - _start);
        // The ritual target neither moves nor hurts; it only waits to be broken.
        if (Kind == 2) return;
        // After a 1 second delay the host's skull homes on its target's chest at up to 4.5 units
        // per second, clipped against cover, and falls back to the nearest player within 20 units
        // when the target is not alive.
        if (_source.Host && age >= 1f && Kind == 0)
        {
            var target = ReworkAccess.Player(_target);
            if (!ReworkAccess.Alive(target)) target = FusionShared.NearestPlayer(transform.position, 20);
            if (target != null)
            {
                var direction = ReworkAccess.Chest(target) - transform.position;
                var destination = FusionShared.ClipToDefaultCover(transform.position, direction.normalized,
                    Mathf.Min(direction.magnitude, 4.5f * Time.deltaTime), _source.Root, 0.01f, 0.12f);
                transform.position = destination;
                if (direction.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(direction);
            }
        }
        else if (!_source.Host && Kind == 0)
            transform.position = Vector3.Lerp(transform.position, NetworkPosition, Mathf.Min(1f, Time.deltaTime * 15f));

        // Each machine tests only its own local player, so damage is applied where that player is
        // owned.
        if (age >= 1f)
        {
            foreach (var player in FusionShared.AllPlayers())
            {
                if (!ReworkAccess.Alive(player) || !FusionShared.IsLocalPlayer(player)) continue;
                int playerId = ReworkAccess.PlayerId(player);
                // Skulls test the segment swept since the last frame within 0.85 units, so a fast
                // frame cannot skip the chest; hands test 1.1 units from the feet.
                bool hit = Kind == 0
                    ? FusionShared.DistanceToSegment(ReworkAccess.Chest(player), _previous, transform.position) < 0.85f
                    : Vector3.Distance(player.transform.position, transform.position) < 1.1f;
                if (!hit || !ReworkAccess.Clear(transform.position + Vector3.up * 0.3f,
                    ReworkAccess.Chest(player), _source.Root)) continue;
                if (Kind == 0)
                {
                    // 25 damage, at most once every 1.2 seconds per player.
                    if (_hits.Take(playerId, ReworkAccess.Now, 1.2))
                        FusionShared.HurtOwnedPlayer(player, 25,
                            transform.position, _source.Enemy);
                }
                else
                {
                    if (!_grabs.TryGetValue(playerId, out var grabbed))
                    {
                        grabbed = ReworkAccess.Now;
                        _grabs[playerId] = grabbed;
                        FusionShared.HurtOwnedPlayer(player, 20,
                            transform.position, _source.Enemy);
                    }
                    // For 2 seconds after first contact, a player still in reach is slowed to 0.1
                    // speed, renewed each frame for 0.15 seconds.
                    if (ReworkAccess.Now - grabbed < 2)
                    {
                        if (FusionShared.IsLocalPlayer(player))
                            PlayerController.instance?.OverrideSpeed(0.1f, 0.15f);
                        FusionShared.SpawnWarningRing(ReworkAccess.Floor(player.transform.position),
                            NecromancerFusion.AuraColor, 0.2f, 0.45f, 0.15f);
                    }
                }
            }
        }
        _previous = transform.position;
        // Skulls and hands expire after 9 seconds; the ritual target returned earlier and is not
        // timed out.
        if (_source.Host && age >= 9) _source.Remove(_id);
    }
}
