/*
 * Turns an EnemyOogly into a lunging grabber. While it stares, it paints burning floor strips. At
 * its stare tell or attack, it locks onto a player, dashes along that line, catches the first
 * player it sweeps past, lifts them and slams them down. The host decides every step in Update and
 * FixedUpdate and announces it by Send, and Receive applies it: phase 0 is idle, 1 the dash, 2
 * waiting for the tumble, 3 the carry. Release ends an attack by sending kind 3, whose handler
 * clears the phase.
 */
using HarmonyLib;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

public sealed class DeathlightFusion : ReworkedMutation
{
    internal static readonly Color AuraColor = new(1f, .85f, .25f);
    private EnemyOogly? _oogly;
    private int _phase;
    private double _start, _next, _paintAt;
    private Vector3 _aim, _direction, _lastFloor, _carryBase, _carryOffset;
    private float _lift;
    private PlayerAvatar? _caught;
    private LineRenderer? _aimLine;

    internal bool ControlsAttack => _phase != 0;

    private void Awake()
    {
        _oogly = GetComponent<EnemyOogly>();
        Setup(AuraColor);
        // No attack is possible for two seconds after spawning.
        _next = ReworkAccess.Now + 2d;
    }

    protected override void Update()
    {
        base.Update();
        // This runs on every machine, not just the host. Each frame it refreshes the tumble and
        // enemy-hurt overrides and resets fall damage, so the carried player stays tumbling and
        // takes no fall damage until release.
        if (_caught != null && ReworkAccess.Alive(_caught))
        {
            var tumble = ReworkAccess.Read<PlayerTumble>(_caught, "tumble");
            if (tumble != null)
            {
                ReworkAccess.Write(tumble, "tumbleOverrideTimer", Mathf.Max(.15f, ReworkAccess.Read<float>(tumble, "tumbleOverrideTimer")));
                tumble.OverrideEnemyHurt(.15f);
            }
            _caught.FallDamageResetSet(.2f);
            if (FusionShared.IsLocalPlayer(_caught)) ReworkAccess.Read<PlayerCollisionController>(PlayerController.instance, "CollisionController")?.ResetFalling();
        }
        if (!Host) return;
        // Death, stun, or losing the caught player in phases 2 and 3 ends the attack without a
        // slam.
        if (!Living || Stunned || _phase >= 2 && !ReworkAccess.Alive(_caught))
        {
            if (_phase != 0) Release(false);
            return;
        }
        if (_phase == 0)
        {
            // Leaving Stare forgets the last floor point, so a new stare never joins a strip to a
            // stale spot.
            if (_oogly!.currentState != EnemyOogly.State.Stare) _lastFloor = Vector3.zero;
            if (_oogly.currentState == EnemyOogly.State.StareStunned) { _oogly.StateSet(EnemyOogly.State.Idle); return; }
            if (_oogly.currentState == EnemyOogly.State.Stare && ReworkAccess.Now >= _paintAt)
            {
                // The floor is sampled every .55 s. A strip joins two samples only if they lie
                // between about .32 m and 8 m apart (squared .1 and 64).
                _paintAt = ReworkAccess.Now + .55d;
                if (Physics.Raycast(_oogly.rb.position, Vector3.down, out var floorHit, 30f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                {
                    var floorDot = floorHit.point + Vector3.up * .08f;
                    if (_lastFloor != Vector3.zero && (floorDot - _lastFloor).sqrMagnitude < 64f && (floorDot - _lastFloor).sqrMagnitude > .1f) Send(4, [_lastFloor, floorDot]);
                    _lastFloor = floorDot;
                }
            }
            if (ReworkAccess.Now < _next || _oogly.currentState != EnemyOogly.State.StareTell && _oogly.currentState != EnemyOogly.State.StareAttack) return;
            var target = ReworkAccess.Read<PlayerAvatar>(_oogly, "targetPlayer");
            // Falls back to the nearest living player within 25 m.
            if (!ReworkAccess.Alive(target)) target = FusionShared.NearestPlayer(_oogly.rb.position, 25f);
            if (ReworkAccess.Alive(target) && ReworkAccess.Clear(_oogly.rb.position, ReworkAccess.Chest(target), Root)) Send(1, [_oogly.rb.position, ReworkAccess.Chest(target)]);
            else if (_oogly.currentState == EnemyOogly.State.StareAttack)
            {
                // With no clear line during StareAttack, the native attack is dropped and retried
                // after two seconds.
                _oogly.StateSet(EnemyOogly.State.Idle);
                _next = ReworkAccess.Now + 2d;
            }
        }
    }

    private void FixedUpdate()
    {
        if (!Host || _phase == 0 || !Living || Stunned || _oogly!.rb == null) return;
        _oogly.hurtCollider.gameObject.SetActive(false);
        Body?.OverrideKinematic(.15f);
        var elapsed = (float)(ReworkAccess.Now - _start);
        if (_phase == 1)
        {
            // The first second is a wind-up while the spotlight line and warning ring are shown.
            if (elapsed < 1f) return;
            var position = _oogly.rb.position;
            // At 19 m/s and a .02 s step, the body moves .38 m per step, stopping .1 m short of
            // any wall the .4 m sphere meets.
            var step = 19f * Time.fixedDeltaTime;
            var blocked = Physics.SphereCast(position, .4f, _direction, out var hit, step + .1f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            var next = position + _direction * (blocked ? Mathf.Max(0f, hit.distance - .1f) : step);
            _oogly.rb.MovePosition(next);
            PlayerAvatar? target = null;
            var nearest = float.MaxValue;
            // Candidates are players whose chest lies within 1 m of this step's path and in clear
            // view. The one nearest the step's start is caught.
            foreach (var player in FusionShared.AllPlayers())
                if (ReworkAccess.Alive(player) && FusionShared.DistanceToSegment(ReworkAccess.Chest(player), position, next) <= 1f && ReworkAccess.Clear(position, ReworkAccess.Chest(player), Root))
                {
                    var distance = (ReworkAccess.Chest(player) - position).sqrMagnitude;
                    if (distance < nearest) { nearest = distance; target = player; }
                }
            if (target != null) { Send(2, null, [ReworkAccess.PlayerId(target)]); return; }
            // A wall, or 2.8 s in total (1.8 s of dash, about 34 m), ends the dash empty.
            if (blocked || elapsed > 2.8f) Release(false);
        }
        else if (_phase == 2 && _caught != null)
        {
            var tumble = ReworkAccess.Read<PlayerTumble>(_caught, "tumble");
            var caughtBody = FusionShared.GetPlayerPhysGrabObject(_caught);
            // The tumble request gets .75 s to take effect before the grab is dropped.
            if (caughtBody?.rb == null || !ReworkAccess.Read<bool>(tumble, "isTumbling"))
            {
                if (elapsed > .75f) Release(false);
                return;
            }
            var caughtPosition = caughtBody.rb.position;
            var deathlightOffset = _oogly.rb.position - caughtPosition;
            if (deathlightOffset.sqrMagnitude > 9f) { Release(false); return; }
            // Lift is capped by the lower of the two ceiling clearances, so neither body rises
            // into a ceiling. Kind 5 fixes the start point, offset and cap on every machine.
            var ceilingLift = Mathf.Min(CeilingClearance(caughtPosition, .35f), CeilingClearance(_oogly.rb.position, .45f));
            Send(5, [caughtPosition, deathlightOffset], value: ceilingLift);
        }
        else if (_phase == 3 && _caught != null)
        {
            var caughtBody = FusionShared.GetPlayerPhysGrabObject(_caught);
            if (caughtBody?.rb == null) { Release(false); return; }
            var lift = ReworkRules.CarryHeight(elapsed, _lift);
            Vector3 held = _carryBase + Vector3.up * lift, desired = held + _carryOffset;
            // A move into or through geometry aborts the carry without a slam. After 1.75 s the
            // player is stopped and slammed.
            if (BlockedMove(caughtBody.rb.position, held, .35f) || BlockedMove(_oogly.rb.position, desired, .45f)) { Release(false); return; }
            caughtBody.OverrideKinematic(.15f);
            caughtBody.rb.MovePosition(held);
            _oogly.rb.MovePosition(desired);
            if (elapsed >= 1.75f) { caughtBody.rb.velocity = Vector3.zero; Release(true); }
        }
    }

    /// <summary>
    /// Returns 0 when the sphere already overlaps geometry, otherwise the gap to the ceiling less
    /// .1 m, clamped to 0–5 m. For example, a hit at 2.3 m gives 2.2 m.
    /// </summary>
    private static float CeilingClearance(Vector3 position, float radius)
    {
        var mask = LayerMask.GetMask("Default");
        if (Physics.CheckSphere(position, radius, mask, QueryTriggerInteraction.Ignore)) return 0f;
        return Physics.SphereCast(position, radius, Vector3.up, out var hit, 5.1f, mask, QueryTriggerInteraction.Ignore) ? Mathf.Clamp(hit.distance - .1f, 0f, 5f) : 5f;
    }

    private static bool BlockedMove(Vector3 from, Vector3 to, float radius)
    {
        var delta = to - from;
        // Moves under 1 cm (squared .0001) never count as blocked.
        if (delta.sqrMagnitude < .0001f) return false;
        var mask = LayerMask.GetMask("Default");
        return Physics.CheckSphere(to, radius, mask, QueryTriggerInteraction.Ignore) || Physics.SphereCast(from, radius, delta.normalized, out _, delta.magnitude, mask, QueryTriggerInteraction.Ignore);
    }

    private void Release(bool slam)
    {
        // 0 is sent when no player is caught; value 1 requests slam damage.
        Send(3, null, [_caught != null ? ReworkAccess.PlayerId(_caught) : 0], slam ? 1 : 0);
        _next = ReworkAccess.Now + 4d;
        if (Living && !Stunned) _oogly!.StateSet(EnemyOogly.State.Idle);
    }

    protected override void Receive(int kind, Vector3[] points, int[] ids, double time, float value)
    {
        if (kind == 1 && points.Length == 2)
        {
            // The dash direction is fixed at lock-on, so it does not track the player afterwards.
            _phase = 1; _start = time; _aim = points[1]; _direction = (_aim - points[0]).normalized; _caught = null;
            _aimLine = ReworkVisual.Line(Effect<ReworkMaterial>("Deathlight locked spotlight").transform, AuraColor, .2f, points[0], _aim);
            FusionShared.SpawnWarningRing(ReworkAccess.Floor(_aim), AuraColor, 1.5f, .2f, 1f);
            ReworkVisual.Sound(_oogly, "audioStartCharge", points[0]);
        }
        if (kind == 2 && ids.Length == 1)
        {
            _phase = 2; _start = time; _caught = ReworkAccess.Player(ids[0]);
            _lastFloor = Vector3.zero;
            if (_aimLine != null) Destroy(_aimLine.transform.parent.gameObject);
            // Only the host or the caught player's own machine requests the tumble.
            if (_caught != null && (Host || FusionShared.IsLocalPlayer(_caught))) ReworkAccess.Read<PlayerTumble>(_caught, "tumble")?.TumbleRequest(true, false);
        }
        if (kind == 5 && points.Length == 2 && _caught != null)
        {
            _phase = 3; _start = time; _carryBase = points[0]; _carryOffset = points[1]; _lift = Mathf.Clamp(value, 0f, 5f);
        }
        if (kind == 3)
        {
            var target = _caught;
            if (target != null)
            {
                // Slam damage and the burst are centred on the carry start point.
                if (value > 0f) FusionShared.HurtOwnedPlayer(target, ReworkRules.SlamDamage, _carryBase, Enemy);
                target.FallDamageResetSet(.3f);
                if (FusionShared.IsLocalPlayer(target)) ReworkAccess.Read<PlayerCollisionController>(PlayerController.instance, "CollisionController")?.ResetFalling();
            }
            if (value > 0f) ReworkVisual.Burst(ReworkAccess.Floor(_carryBase), AuraColor, 2f);
            _phase = 0; _caught = null;
            if (_aimLine != null) Destroy(_aimLine.transform.parent.gameObject);
        }
        if (kind == 4 && points.Length == 2) Effect<DeathlightStrip>("Deathlight burning floor light").Initialize(this, points, time);
    }

    protected override void OnDisable()
    {
        // Resetting here stops the per-frame tumble refresh and makes the next enable start idle.
        base.OnDisable();
        _caught = null;
        _phase = 0;
        _lastFloor = Vector3.zero;
    }
}
