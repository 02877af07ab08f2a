/*
 * Gives an EnemyRunner a straight, ledge-aware charge that leaves a delayed explosive trail. When
 * the runner is detecting or despawning, the host sends kind 1 with a flat direction toward the
 * nearest player within 18 m. After the warning time, FixedUpdate moves the body each physics
 * step, records floor points and sends each stretch as kind 2 for local contact damage. EndCharge
 * sends the route as kind 3, which spawns a RedlineTrail; two seconds later, kind 4 moves the
 * runner into Despawn. While charging, a Harmony prefix skips the runner's own Update.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

public sealed class RedlineFusion : ReworkedMutation
{
    internal static readonly Color AuraColor = new(1f, 0.04f, 0.02f);
    private EnemyRunner? _runner;
    private readonly List<Vector3> _route = [];
    private readonly ReworkHitGate _chargeHits = new();
    private Vector3 _direction;
    private double _start;
    private double _ready;
    private int _phase;
    private LineRenderer? _tell;
    internal bool ControlsMovement => _phase != 0 && Living && !Stunned;

    private void Awake()
    {
        _runner = GetComponent<EnemyRunner>();
        Setup(AuraColor);
    }

    protected override void Update()
    {
        base.Update();
        if (!Host) return;
        if (!Living || Stunned)
        {
            if (_phase != 0) EndCharge();
            return;
        }
        if (_phase == 0 && ReworkAccess.Now >= _ready && (_runner!.currentState == EnemyRunner.State.Detecting || _runner.currentState == EnemyRunner.State.Despawn))
        {
            var target = FusionShared.NearestPlayer(transform.position, 18f);
            if (target == null || Body?.rb == null) return;
            var direction = target.transform.position - transform.position;
            // The charge is horizontal; a target standing on top of the runner falls back to its
            // facing.
            direction.y = 0f;
            if (direction.sqrMagnitude < .01f) direction = transform.forward;
            Send(1, [Body.rb.position, direction.normalized]);
        }
        // Phase 3 lasts until _ready, which is set two seconds after the route message.
        if (_phase == 3 && ReworkAccess.Now >= _ready) Send(4);
    }

    private void FixedUpdate()
    {
        if (!Host || _phase == 0 || Body?.rb == null || Enemy == null || !Living || Stunned) return;
        FusionShared.FreezeAgent(Enemy);
        Body.OverrideKinematic(.15f);
        _runner!.hurtCollider.gameObject.SetActive(false);
        // During the warning time and the trail phase, the body is held frozen without moving.
        if (_phase == 3 || ReworkAccess.Now - _start < ReworkRules.ChargeWarning) return;
        // Phase 2 is set locally on the host, never by a message.
        _phase = 2;
        var position = Body.rb.position;
        var elapsed = ReworkAccess.Now - _start;
        if (ReworkRules.ChargeFinished(elapsed)) { EndCharge(); return; }
        var distance = ReworkRules.ChargeDistance(elapsed, Time.fixedDeltaTime);
        var blocked = Physics.SphereCast(position + Vector3.up * .6f, .4f, _direction, out var hit, distance + .1f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
        var next = position + _direction * (blocked ? Mathf.Max(0f, hit.distance - .1f) : distance);
        // A destination with no Default-layer floor within 1.3 m below it is not taken, so the
        // charge stops at ledges instead of running off them.
        var grounded = Physics.Raycast(next + Vector3.up * .5f, Vector3.down, 1.8f, LayerMask.GetMask("Default"));
        if (grounded)
        {
            Body.rb.MovePosition(next);
            transform.position = next;
            // The route is capped at 200 floor points, and reaching the cap ends the charge.
            if (_route.Count < 200) _route.Add(ReworkAccess.Floor(next));
            Send(2, [position, next]);
        }
        // The charge ends on a wall, at a ledge, or when the next step would pass the charge's
        // finish time.
        if (blocked || !grounded || ReworkRules.ChargeFinished(elapsed + Time.fixedDeltaTime) || _route.Count >= 200) EndCharge();
    }

    private void EndCharge()
    {
        // Once in phase 3, a second route is never sent.
        if (_phase == 3) return;
        // Fewer than two points, or a dead runner, sends an empty route, so no trail is spawned.
        Send(3, _route.Count >= 2 && Living ? _route.ToArray() : System.Array.Empty<Vector3>());
        _ready = ReworkAccess.Now + 2d;
    }

    protected override void Receive(int kind, Vector3[] points, int[] ids, double time, float value)
    {
        if (kind == 1 && points.Length == 2)
        {
            _phase = 1;
            _start = time;
            _direction = points[1];
            // Each charge starts with a fresh hit gate and a route beginning at the floor under
            // the start point.
            _chargeHits.Clear();
            _route.Clear();
            _route.Add(ReworkAccess.Floor(points[0]));
            // The warning line runs 20 m along the charge, cut short by Default-layer cover.
            _tell = ReworkVisual.Line(Effect<ReworkMaterial>("Redline charge warning").transform, AuraColor, .14f, points[0] + Vector3.up * .15f,
                FusionShared.ClipToDefaultCover(points[0] + Vector3.up * .15f, _direction, 20f, Root, .08f, .18f));
            ReworkVisual.Sound(_runner!.animator, "sfxAttackGrunt", points[0]);
        }
        // Each machine hurts only its own player, and only within 1.2 m of the stretch and in
        // clear view from 1 m above its start. The gate's infinite cooldown allows one hit per
        // charge.
        if (kind == 2 && points.Length == 2)
            foreach (var player in FusionShared.AllPlayers())
                if (ReworkAccess.Alive(player) && FusionShared.IsLocalPlayer(player) && FusionShared.DistanceToSegment(player.transform.position, points[0], points[1]) <= 1.2f &&
                    ReworkAccess.Clear(points[0] + Vector3.up, ReworkAccess.Chest(player), Root) && _chargeHits.Take(ReworkAccess.PlayerId(player), time, double.PositiveInfinity))
                    FusionShared.HurtOwnedPlayer(player, ReworkRules.ChargeDamage, points[0], Enemy);
        if (kind == 3)
        {
            _phase = 3;
            _ready = time + 2d;
            if (_tell != null) Destroy(_tell.transform.parent.gameObject);
            if (points.Length >= 2) Effect<RedlineTrail>("Redline delayed route").Initialize(this, points, time);
        }
        if (kind == 4)
        {
            _phase = 0;
            _ready = time + 3d;
            // Only the host moves the enemy; every machine clears the phase and waits three
            // seconds.
            if (Host && Living && Enemy != null)
            {
                Enemy.EnemyTeleported(_runner!.feetTransform.position);
                ReworkAccess.Call(_runner, "UpdateState", EnemyRunner.State.Despawn);
            }
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        _phase = 0;
        _route.Clear();
    }
}

[HarmonyPatch(typeof(EnemyRunner), "Update")]
internal static class RedlineMovementPatch
{
    private static bool Prefix(EnemyRunner __instance)
    {
        // The native Update is skipped only while the fusion reports control, so a runner without
        // the component keeps running it.
        return __instance.GetComponent<RedlineFusion>()?.ControlsMovement != true;
    }
}

/// <summary>
/// Draws the route with two side lines, strikes once after TrailDelay, and removes itself half a
/// second later.
/// </summary>
public sealed class RedlineTrail : MonoBehaviour
{
    private readonly ReworkHitGate _hits = new();
    private RedlineFusion? _source;
    private Vector3[] _points = [];
    private double _time;
    private bool _fired;

    internal void Initialize(RedlineFusion source, Vector3[] points, double time)
    {
        _source = source;
        _points = points;
        _time = time;
        ReworkVisual.Line(transform, RedlineFusion.AuraColor, .2f, points);
        var side = new Vector3[points.Length];
        for (var sign = -1; sign <= 1; sign += 2)
        {
            for (var i = 0; i < points.Length; i++)
            {
                // Neighbouring points give the tangent, one-sided at the ends. Crossing it with up
                // gives the horizontal side offset, drawn once for each sign.
                var tangent = points[Mathf.Min(i + 1, points.Length - 1)] - points[Mathf.Max(0, i - 1)];
                side[i] = points[i] + Vector3.Cross(Vector3.up, tangent.normalized) * (ReworkRules.TrailHalfWidth * sign);
            }
            ReworkVisual.Line(transform, RedlineFusion.AuraColor, .06f, side);
        }
    }

    private void Update()
    {
        // The trail disappears with a dead or destroyed runner.
        if (_source == null || !_source.Living) { Destroy(gameObject); return; }
        var elapsed = ReworkAccess.Now - _time;
        if (!_fired && elapsed >= ReworkRules.TrailDelay)
        {
            _fired = true;
            foreach (var player in FusionShared.AllPlayers())
                if (ReworkAccess.Alive(player) && FusionShared.IsLocalPlayer(player))
                    for (var i = 1; i < _points.Length; i++)
                    {
                        var position = player.transform.position;
                        var fraction = AttackGeometry.ClosestFraction(position.x, position.y, position.z, _points[i - 1].x, _points[i - 1].y, _points[i - 1].z, _points[i].x, _points[i].y, _points[i].z);
                        var nearest = Vector3.Lerp(_points[i - 1], _points[i], fraction);
                        var difference = position - nearest;
                        // A player counts when within 2 m vertically and TrailHalfWidth
                        // horizontally of the nearest route point, with a clear line from .5 m
                        // above it.
                        if (Mathf.Abs(difference.y) <= 2f && new Vector2(difference.x, difference.z).magnitude <= ReworkRules.TrailHalfWidth && ReworkAccess.Clear(nearest + Vector3.up * .5f, ReworkAccess.Chest(player), _source.Root))
                        {
                            // The loop stops at the first matching segment, so each player is hurt
                            // and launched upward at most once.
                            if (!_hits.Take(ReworkAccess.PlayerId(player), ReworkAccess.Now, double.PositiveInfinity)) break;
                            FusionShared.HurtOwnedPlayer(player, ReworkRules.TrailDamage, nearest, _source.Enemy);
                            ReworkAccess.Impulse(player, Vector3.up * 6f);
                            break;
                        }
                    }
            // Explosions go on every sixth route point, with the flag set only for the first.
            for (var i = 0; i < _points.Length; i += 6) ReworkVisual.HarmlessExplosion(_points[i], i == 0);
            GameDirector.instance?.CameraShake?.ShakeDistance(4f, 2f, 15f, _points[0], .4f);
        }
        if (elapsed > ReworkRules.TrailDelay + .5f) Destroy(gameObject);
    }
}
