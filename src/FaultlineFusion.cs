/*
 * Turns a Slow walker's entry into its blast state into a fan of three floor cracks aimed at the
 * nearest player. Awake scales health on the host and applies the glow. Update, on the host only,
 * watches the walker's state and starts EruptionLine on each change into Blast. EruptionLine picks
 * an aim, shortens each branch with ClipBranchToCover, and sends the three endpoints through
 * FaultlineCracksRPC, which builds a FaultlineCrackField on each client. The _burstRunning flag
 * blocks a second eruption until 0.4 s after the first, or until the component is disabled.
 */
using System;
using System.Collections;
using UnityEngine;
using Photon.Pun;
using System.Collections.Generic;

namespace Lorrato.MergedEnemyMod
{
    // Faultline. When the Slow enters its blast state it opens three persistent seismic cracks toward the nearest player.
    public class FaultlineFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new Color(1.0f, 0.55f, 0.08f); // molten amber

        private EnemySlowWalker _walker;
        private Enemy _enemy;
        private EnemyHealth _health;
        private PhotonView _pv;
        private bool _hpDone;
        private float _glowTimer;
        private EnemySlowWalker.State _previousState;
        private bool _stateInitialized;
        private bool _burstRunning;

        void Awake()
        {
            _walker = GetComponent<EnemySlowWalker>();
            _enemy = _walker != null ? _walker.enemy : GetComponent<Enemy>();
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            _pv = GetComponent<PhotonView>();
            // Only the host scales health, rounded and floored at 1; a multiplier of 1.5 turns 100
            // into 150.
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier()));
            FusionShared.ApplyMutationGlow(transform, AuraColor);
        }

        void Update()
        {
            _glowTimer -= Time.deltaTime;
            // The timer starts at zero, so the glow is reapplied on the first frame and then every
            // 2 s on every client.
            if (_glowTimer <= 0f) { _glowTimer = 2f; FusionShared.ApplyMutationGlow(transform, AuraColor); }
            if (!SemiFunc.IsMasterClientOrSingleplayer() || _walker == null) return;
            EnsureHealth();
            EnemySlowWalker.State state = _walker.currentState;
            // The first observed state is only recorded, so a Slow that is already blasting when
            // first seen does not erupt.
            if (!_stateInitialized)
            {
                _previousState = state;
                _stateInitialized = true;
                return;
            }
            if (state != _previousState)
            {
                // Only a change into Blast counts; staying in Blast or leaving it does nothing.
                if (state == EnemySlowWalker.State.Blast && !_burstRunning)
                    StartCoroutine(EruptionLine());
                _previousState = state;
            }
        }

        private IEnumerator EruptionLine()
        {
            _burstRunning = true;
            Vector3 origin = _enemy != null && _enemy.CenterTransform != null
                ? _enemy.CenterTransform.position : transform.position;
            PlayerAvatar target = FusionShared.NearestPlayer(origin, 40f);
            Vector3 direction = target != null
                ? target.transform.position - origin : transform.forward;
            direction.y = 0f;
            // A player standing almost straight above or below the origin gives a near-zero flat
            // vector, so the walker's facing is used instead.
            if (direction.sqrMagnitude < 0.01f) direction = transform.forward;
            direction.Normalize();

            // The shared start point sits 0.8 m ahead of the centre and is passed through
            // ProjectToGround.
            origin = FusionShared.ProjectToGround(origin + direction * 0.8f);
            int lengthSteps = Mathf.Clamp(Plugin.FaultlineEruptionCount.Value, 1, 8);
            // For example, 4 steps at a spacing of 1.5 give 6 m branches.
            float crackLength = lengthSteps * Mathf.Max(0.5f, Plugin.FaultlineEruptionSpacing.Value);
            // The side branches fan out 38 degrees either side of the centre line.
            Vector3 left = ClipBranchToCover(origin,
                Quaternion.Euler(0f, -38f, 0f) * direction, crackLength);
            Vector3 center = ClipBranchToCover(origin, direction, crackLength);
            Vector3 right = ClipBranchToCover(origin,
                Quaternion.Euler(0f, 38f, 0f) * direction, crackLength);
            float warning = Mathf.Max(0.2f, Plugin.FaultlineCrackWarningSeconds.Value);

            // RpcTarget.All includes the host, so every client builds the cracks in
            // FaultlineCracksRPC; single player calls it directly.
            if (SemiFunc.IsMultiplayer() && _pv != null)
                _pv.RPC(nameof(FaultlineCracksRPC), RpcTarget.All, origin, left, center, right, warning);
            else
                FaultlineCracksRPC(origin, left, center, right, warning);
            yield return new WaitForSeconds(0.4f);
            _burstRunning = false;
        }

        private Vector3 ClipBranchToCover(Vector3 origin, Vector3 direction, float length)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f) return origin;
            direction.Normalize();
            // The enemy's EnemyParent root is passed to the cover check as the transform to
            // ignore.
            Transform ignore = _enemy != null ? _enemy.GetComponentInParent<EnemyParent>()?.transform : null;
            // This seismic line travels along the floor, so keep its end at floor level
            // instead of aiming it into a tabletop just because the Slow is near cover.
            Vector3 rayOrigin = origin + Vector3.up * 0.32f;
            Vector3 hit = FusionShared.ClipToDefaultCover(rayOrigin, direction, length, ignore, 0.08f, 0.18f);
            // The hit point is reduced to its distance along the direction and laid back on the
            // ground, so a hit 3 m out gives an end 3 m from the origin on the floor.
            return FusionShared.ProjectToGround(origin + direction * Vector3.Dot(hit - rayOrigin, direction));
        }

        [PunRPC]
        private void FaultlineCracksRPC(Vector3 origin, Vector3 endLeft, Vector3 endCenter,
            Vector3 endRight, float warning, PhotonMessageInfo info = default)
        {
            // In multiplayer the call is dropped unless MasterOnlyRPC accepts the sender.
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            Vector3[] endpoints = { endLeft, endCenter, endRight };
            GameObject go = new GameObject("LorratoFaultlinePersistentCracks");
            FaultlineCrackField field = go.AddComponent<FaultlineCrackField>();
            // Width is floored at 0.15 and damage at 0.
            field.Initialize(origin, endpoints, warning, 7.5f,
                Mathf.Max(0.15f, Plugin.FaultlineCrackWidth.Value),
                Mathf.Max(0, Plugin.FaultlineEruptionDamage.Value),
                _enemy);
        }

        private void EnsureHealth()
        {
            // Runs once, on the host, after Awake's scaling, and sets current health to the scaled
            // maximum.
            if (_hpDone || _health == null) return;
            _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }

        void OnDisable()
        {
            // Clearing the flag here lets a re-enabled Slow erupt again even if a burst was cut
            // off.
            StopAllCoroutines();
            _burstRunning = false;
        }
    }
}
