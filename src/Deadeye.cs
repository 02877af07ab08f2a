/*
 * Turns each Hunter shot into a Photon Blaster beam that lasts a while. After the vanilla ShootRPC
 * runs, DeadeyeShotPatch hides the hunter's own hurt collider and passes the hit point to
 * DeadeyeFusion.Fired. On the host, Fired sends the gun tip position, the shot direction and the
 * beam duration. Receive copies the laser prefab and attaches a PhotonBlasterBeam, which aims the
 * laser from the moving gun tip every frame until the beam ends.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    /// <summary>
    /// Deadeye: after each shot, a Photon Blaster laser is spawned from the gun tip
    /// along the shot direction and kept for the configured number of seconds.
    /// </summary>
    public sealed class DeadeyeFusion : ReworkedMutation
    {
        internal static readonly Color AuraColor = new(.2f, .6f, 1f);
        private EnemyHunter _hunter;
        private void Awake() { _hunter = GetComponent<EnemyHunter>(); Setup(AuraColor); }
        /// <summary>
        /// Only a living fusion on the host sends. A hit less than 1 cm from the tip (squared
        /// length below 0.0001) gives no usable direction, so the tip's forward is used instead.
        /// The duration is clamped to 0.3–30 s, so a setting of 60 sends 30.
        /// </summary>
        internal void Fired(Vector3 hit)
        {
            if (!Host || !Living) return;
            Vector3 direction = hit - _hunter.gunTipTransform.position;
            if (direction.sqrMagnitude < .0001f) direction = _hunter.gunTipTransform.forward;
            Send(1, new[] { _hunter.gunTipTransform.position, direction.normalized },
                null, Mathf.Clamp(Plugin.DeadeyeBeamSeconds.Value, .3f, 30f));
        }
        protected override void Receive(int kind, Vector3[] points, int[] ids, double time, float value)
        {
            // Index 0 is the gun tip position and index 1 is the unit direction, as Fired builds
            // them.
            if (points.Length != 2) return;
            SemiLaser native = Plugin.GetPhotonBlasterLaserPrefab();
            if (!native) { Plugin.Log.LogError("[Deadeye] Photon Blaster prefab unavailable; no substitute damage/laser spawned."); return; }
            GameObject go = Instantiate(native.gameObject);
            go.SetActive(true); Effects.Add(go);
            SemiLaser emitter = go.GetComponent<SemiLaser>();
            // Inactive colliders are included. Each collider is credited to this enemy, and its
            // player attribution is cleared.
            foreach (var hurtCollider in go.GetComponentsInChildren<HurtCollider>(true))
            {
                hurtCollider.enemyHost = Enemy;
                ReworkAccess.Write(hurtCollider, "playerCausingHurt", null);
                ReworkAccess.Write(hurtCollider, "playerCausingHurtOverride", null);
                ReworkAccess.Write(hurtCollider, "ignoreLocalPlayer", false);
            }
            go.AddComponent<PhotonBlasterBeam>().Initialize(emitter, _hunter.gunTipTransform,
                points[1], Root, time, Mathf.Max(.3f, value), Plugin.PhotonBlasterRange);
        }
    }
    public sealed class PhotonBlasterBeam : MonoBehaviour
    {
        private SemiLaser _laser;
        private Transform _source, _root;
        private Vector3 _direction;
        private double _start;
        private float _duration, _range;
        private DeadeyeFusion _mutation;
        internal void Initialize(SemiLaser laser, Transform source, Vector3 direction, Transform root,
            double start, float duration, float range)
        { _laser = laser; _source = source; _mutation = source.GetComponentInParent<DeadeyeFusion>(); _direction = direction; _root = root; _start = start; _duration = duration; _range = range; }
        private void Update()
        {
            // Stops when the gun tip is destroyed or inactive, when the fusion is no longer
            // living, or when the time since the sent start reaches the duration. If no
            // DeadeyeFusion is above the gun tip, only the other checks apply.
            if (!_source || !_source.gameObject.activeInHierarchy || (_mutation && !_mutation.Living) ||
                ReworkAccess.Now - _start >= _duration) { gameObject.SetActive(false); Destroy(gameObject); return; }
            Vector3 start = _source.position, end = start + _direction * _range;
            bool hit = false; float best = _range;
            var hits = Physics.RaycastAll(start, _direction, _range, SemiFunc.LayerMaskGetVisionObstruct());
            foreach (var rayHit in hits)
            {
                // Own-root colliders and players are skipped, so the beam passes through them.
                // With range 20, a player at 5 m and a wall at 8 m, the laser ends at 8 m with hit
                // set.
                if (!rayHit.collider || rayHit.collider.transform.IsChildOf(_root) || rayHit.distance >= best) continue;
                if (rayHit.collider.GetComponentInParent<PlayerAvatar>() || rayHit.collider.GetComponentInParent<PlayerController>() ||
                    rayHit.collider.GetComponentInParent<PlayerTumble>()) continue;
                best = rayHit.distance; end = rayHit.point; hit = true;
            }
            _laser.LaserActive(start, end, hit);
        }
    }
    [HarmonyPatch(typeof(EnemyHunter), "ShootRPC")]
    internal static class DeadeyeShotPatch
    {
        private static void Postfix(EnemyHunter __instance, Vector3 _hitPosition, PhotonMessageInfo _info)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(_info)) return;
            var mut = __instance.GetComponent<DeadeyeFusion>(); if (!mut) return;
            __instance.hurtCollider.gameObject.SetActive(false);
            mut.Fired(_hitPosition);
        }
    }
}
