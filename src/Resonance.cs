/*
 * Replaces an EnemyUpscream's native attack impulse with a travelling wave. When the state turns
 * into Upscream, the host traces a flat ray up to 24 m toward the nearest player within 25 m and
 * bounces it once off the first Default-layer wall. It then sends the resulting 2- or 3-point
 * path. Receive spawns a ResonantWave, which flashes a warning, then sweeps a crosswise bar along
 * the path. The wave hurts local players and dies against new cover or at the path's end.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

public sealed class ResonanceFusion : ReworkedMutation
{
    internal static readonly Color AuraColor = new(.25f, .8f, 1f);
    private EnemyUpscream? _scream;
    private EnemyUpscream.State _previous;

    private void Awake()
    {
        _scream = GetComponent<EnemyUpscream>();
        Setup(AuraColor);
        _previous = _scream.currentState;
    }

    protected override void Update()
    {
        base.Update();
        var state = _scream!.currentState;
        // Fires only on the frame the state turns into Upscream, because _previous is updated
        // every frame.
        if (Host && Living && !Stunned && state == EnemyUpscream.State.Upscream && _previous != state)
        {
            var source = transform.position + Vector3.up * .7f;
            var target = FusionShared.NearestPlayer(source, 25f);
            var direction = target != null ? ReworkAccess.Chest(target) - source : transform.forward;
            direction.y = 0f;
            direction.Normalize();
            var path = new List<Vector3> { source };
            if (Physics.Raycast(source, direction, out var hit, 24f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            {
                // The bounce point sits .08 m in front of the wall, and the reflected leg starts
                // .08 m out again, so its own cover test does not begin inside the wall.
                path.Add(hit.point - direction * .08f);
                var reflected = Vector3.Reflect(direction, hit.normal).normalized;
                path.Add(FusionShared.ClipToDefaultCover(path[1] + reflected * .08f, reflected, 24f, Root, .08f, .18f));
            }
            else path.Add(source + direction * 24f);
            Send(1, path.ToArray());
        }
        _previous = state;
    }

    protected override void Receive(int kind, Vector3[] points, int[] ids, double time, float value)
    {
        // Any message kind with two or three points spawns a wave.
        if (points.Length >= 2 && points.Length <= 3) Effect<ResonantWave>("Resonance returning wave").Initialize(this, points, time);
    }
}

[HarmonyPatch(typeof(EnemyUpscreamAnim), "AttackImpulse")]
internal static class ResonanceNativeImpulsePatch
{
    private static bool Prefix(EnemyUpscreamAnim __instance)
    {
        // The native impulse is skipped only for upscreams carrying this fusion.
        return __instance.controller == null || __instance.controller.GetComponent<ResonanceFusion>() == null;
    }
}

public sealed class ResonantWave : MonoBehaviour
{
    /// <summary>
    /// There is one hit gate per leg, so a player can be struck once on each leg.
    /// </summary>
    private readonly ReworkHitGate[] _hits = [new(), new()];
    private ResonanceFusion? _source;
    private Vector3[] _path = [];
    private double _time;
    private float _previousTravel;
    private bool _reflected;
    private LineRenderer? _guide;
    private LineRenderer? _line;

    internal void Initialize(ResonanceFusion source, Vector3[] path, double time)
    {
        _source = source;
        _path = path;
        _time = time;
        _guide = ReworkVisual.Line(transform, ResonanceFusion.AuraColor, .1f, path);
        _line = ReworkVisual.Line(transform, Color.white, .15f, path[0], path[0]);
        FusionShared.SpawnWarningRing(path[0], ResonanceFusion.AuraColor, .2f, 2f, 1f);
    }

    private void Update()
    {
        if (_source == null || !_source.Living) { Destroy(gameObject); return; }
        var age = (float)(ReworkAccess.Now - _time);
        var warning = Mathf.Clamp01(age / ReworkRules.WaveWarning);
        var pulse = .5f + .5f * Mathf.Abs(Mathf.Sin(age * 12f));
        // During the warning, the guide pulses between .08 and .18 m wide and brightens toward
        // white; afterwards it stays thin.
        _guide!.widthMultiplier = age < ReworkRules.WaveWarning ? Mathf.Lerp(.08f, .18f, pulse) : .055f;
        var guideColor = Color.Lerp(ResonanceFusion.AuraColor, Color.white, age < ReworkRules.WaveWarning ? warning * pulse : .35f);
        _guide.startColor = _guide.endColor = guideColor;
        var travel = Mathf.Max(0f, age - ReworkRules.WaveWarning) * ReworkRules.WaveSpeed;
        var offset = 0f;
        for (var i = 0; i < _path.Length - 1; i++)
        {
            var edge = _path[i + 1] - _path[i];
            var length = edge.magnitude;
            var direction = edge.normalized;
            // Legs are walked by cumulative length. A leg is skipped if the head has not reached
            // it or had already passed it last frame. With legs of 10 m and 6 m, previous travel
            // 11 and travel 12, leg 1 sweeps from 1 m to 2 m.
            if (travel < offset || _previousTravel > offset + length) { offset += length; continue; }
            var edgeStart = Mathf.Clamp(_previousTravel - offset, 0f, length);
            var edgeEnd = Mathf.Clamp(travel - offset, 0f, length);
            var start = _path[i] + direction * edgeStart;
            // The stretch swept this frame is ray-tested with .04 m trimmed at each end, and any
            // Default-layer hit destroys the wave.
            if (edgeEnd > edgeStart && Physics.Raycast(start + direction * .04f, direction, out _, Mathf.Max(0f, edgeEnd - edgeStart - .08f), LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)) { Destroy(gameObject); return; }
            // Entering the second leg plays the bounce burst and sound once.
            if (i == 1 && !_reflected)
            {
                _reflected = true;
                ReworkVisual.Burst(_path[1], Color.white, 3f);
                ReworkVisual.Sound(_source.GetComponent<EnemyUpscream>().upscreamAnim, "sfxAttackLocal", _path[1]);
            }
            var head = _path[i] + direction * edgeEnd;
            var sideward = Vector3.Cross(Vector3.up, direction).normalized;
            // The visible bar spans WaveHalfWidth on each side, clipped at cover.
            _line!.SetPosition(0, FusionShared.ClipToDefaultCover(head, -sideward, ReworkRules.WaveHalfWidth, null, .08f, .18f));
            _line.SetPosition(1, FusionShared.ClipToDefaultCover(head, sideward, ReworkRules.WaveHalfWidth, null, .08f, .18f));
            _line.widthMultiplier = travel > 0f ? .6f : .15f;
            // Damage needs forward progress on this leg.
            if (edgeEnd <= edgeStart) { offset += length; continue; }
            foreach (var player in FusionShared.AllPlayers())
                if (ReworkAccess.Alive(player) && FusionShared.IsLocalPlayer(player))
                {
                    // The chest is projected onto the leg's along and across axes for WaveContact.
                    // Cover is checked from the nearest point of the swept stretch.
                    var difference = ReworkAccess.Chest(player) - _path[i];
                    var along = Vector3.Dot(difference, direction);
                    var across = Vector3.Dot(difference, sideward);
                    var inside = ReworkRules.WaveContact(along, across, difference.y, edgeStart, edgeEnd);
                    var contact = _path[i] + direction * Mathf.Clamp(along, edgeStart, edgeEnd);
                    if (inside && ReworkAccess.Clear(contact, ReworkAccess.Chest(player), _source.Root) && _hits[i].Take(ReworkAccess.PlayerId(player), ReworkAccess.Now, double.PositiveInfinity))
                        FusionShared.HurtOwnedPlayer(player, ReworkRules.WaveDamage, head, _source.Enemy);
                }
            offset += length;
        }
        _previousTravel = travel;
        // The wave is removed once its head passes .2 m beyond the end of the path.
        if (travel > offset + .2f) Destroy(gameObject);
    }
}
