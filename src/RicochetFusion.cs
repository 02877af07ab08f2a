using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    /// <summary>
    /// Ricochet: each shot becomes a fixed three-bounce firing path from the gun tip toward the
    /// target, reflected off Default-layer walls. The path is shown for the warning time, then
    /// fires; a player on any leg takes the damage once per volley.
    /// </summary>
    public sealed class RicochetFusion : ReworkedMutation
    {
        internal static readonly Color AuraColor = new(1f, .55f, .1f);
        private const int Bounces = 3;
        private const float LegLength = 30f;
        private EnemyHunter _hunter;
        private void Awake() { _hunter = GetComponent<EnemyHunter>(); Setup(AuraColor); }
        internal void Fired(Vector3 hit)
        {
            if (!Host || !Living) return;
            Vector3 from = _hunter.gunTipTransform.position;
            Vector3 direction = hit - from;
            if (direction.sqrMagnitude < .0001f) direction = _hunter.gunTipTransform.forward;
            direction.Normalize();
            var path = new List<Vector3> { from };
            // Each bounce point is pulled 0.08 m off the wall, so the reflected leg starts clear
            // of it. After the last bounce the leg ends at the next wall.
            for (int i = 0; i < Bounces && Wall(from, direction, out RaycastHit wall); i++)
            {
                from = wall.point - direction * .08f;
                path.Add(from);
                direction = Vector3.Reflect(direction, wall.normal).normalized;
            }
            path.Add(FusionShared.ClipToDefaultCover(from, direction, LegLength, Root, .08f, .18f));
            Send(1, path.ToArray(), null, Mathf.Max(.1f, Plugin.RicochetWarningSeconds.Value));
            Plugin.Log.LogInfo($"[Ricochet] Firing path with {path.Count - 2} bounces: {string.Join(" -> ", path)}.");
        }
        // The nearest Default-layer surface along the ray, skipping the hunter's own body and
        // players.
        private bool Wall(Vector3 from, Vector3 direction, out RaycastHit wall)
        {
            wall = default;
            float best = LegLength;
            bool found = false;
            foreach (var hit in Physics.RaycastAll(from, direction, LegLength, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            {
                if (!hit.collider || hit.collider.transform.IsChildOf(Root) || hit.distance >= best ||
                    hit.collider.GetComponentInParent<PlayerAvatar>()) continue;
                best = hit.distance; wall = hit; found = true;
            }
            return found;
        }
        protected override void Receive(int kind, Vector3[] points, int[] ids, double time, float value)
        {
            if (kind == 1 && points.Length >= 2) Effect<RicochetVolley>("Ricochet volley").Initialize(this, points, time, value);
        }
    }
    public sealed class RicochetVolley : MonoBehaviour
    {
        private const float HitRadius = .75f;
        private RicochetFusion _source;
        private Vector3[] _path;
        private double _time;
        private float _warning;
        private bool _fired;
        private LineRenderer _line;
        internal void Initialize(RicochetFusion source, Vector3[] path, double time, float warning)
        {
            _source = source; _path = path; _time = time; _warning = warning;
            _line = ReworkVisual.Line(transform, RicochetFusion.AuraColor, .06f, path);
        }
        private void Update()
        {
            if (_source == null || !_source.Living) { Destroy(gameObject); return; }
            float age = (float)(ReworkAccess.Now - _time);
            if (!_fired)
            {
                // The path pulses while the warning runs.
                _line.widthMultiplier = Mathf.Lerp(.04f, .14f, Mathf.Abs(Mathf.Sin(age * 10f)));
                if (age < _warning) return;
                _fired = true;
                Fire();
            }
            if (age > _warning + .3f) Destroy(gameObject);
        }
        private void Fire()
        {
            _line.widthMultiplier = .25f;
            _line.startColor = _line.endColor = Color.white;
            for (int i = 1; i < _path.Length; i++) ReworkVisual.Burst(_path[i], RicochetFusion.AuraColor, 1f);
            foreach (PlayerAvatar player in FusionShared.AllPlayers())
            {
                if (!ReworkAccess.Alive(player) || !FusionShared.IsLocalPlayer(player)) continue;
                Vector3 chest = ReworkAccess.Chest(player);
                // One hit per volley, however many legs pass the player.
                for (int i = 0; i < _path.Length - 1; i++)
                {
                    if (FusionShared.DistanceToSegment(chest, _path[i], _path[i + 1]) > HitRadius) continue;
                    FusionShared.HurtOwnedPlayer(player, Plugin.RicochetDamage.Value, _path[i], _source.Enemy);
                    break;
                }
            }
        }
    }
    [HarmonyPatch(typeof(EnemyHunter), "ShootRPC")]
    internal static class RicochetShotPatch
    {
        private static void Postfix(EnemyHunter __instance, Vector3 _hitPosition, PhotonMessageInfo _info)
        {
            // In multiplayer, only shots sent by the master start a volley.
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(_info)) return;
            var mut = __instance.GetComponent<RicochetFusion>(); if (!mut) return;
            // As with Deadeye, the vanilla shot does no damage of its own.
            __instance.hurtCollider.gameObject.SetActive(false);
            mut.Fired(_hitPosition);
        }
    }
}
