/*
 * Makes the tricycle enemy faster and harder-hitting and adds bell shock waves. On the host,
 * Update scales health once and adjusts timers through cached reflection fields. It shortens the
 * bell and attack timers, stretches the player memory, and starts ResonantBellSequence once each
 * time the state turns aggressive. The sequence sends one wave at the bell and a delayed echo
 * under each of the nearest valuables. Each wave goes through BellWaveRPC, which builds a
 * BelladonnaFloorWave on each client. Every client sets the attack damage of the enemy's hurt
 * colliders once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    // Belladonna. When the tricycle turns aggressive it rings a bell wave and sends
    // boosted echo waves out from under the nearest valuables.
    public class TricycleFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new Color(0.85f, 0.15f, 0.6f); // plum bell glow
        private EnemyHealth _health;
        private EnemyTricycle _tricycle;
        private PhotonView _pv;
        private bool _hpDone, _dmgDone;
        private float _glowTimer;
        /// <summary>
        /// The reflection handles are static and shared by every instance, and they are resolved at
        /// most once.
        /// </summary>
        private static FieldInfo _f_bellRingDelay, _f_attackCooldown, _f_lastSeenPlayerTimer;
        private static bool _timingFieldsResolved;
        /// <summary>
        /// These hold the last values seen in the timing fields and are used to spot a fresh roll.
        /// </summary>
        private float _bellRingDelaySeen, _attackCooldownSeen;
        private bool _tellFired;
        private bool _bellSequenceRunning;

        void Awake()
        {
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            _tricycle = GetComponent<EnemyTricycle>();
            _pv = GetComponent<PhotonView>();
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier()));
            FusionShared.ApplyMutationGlow(transform, AuraColor);
            ResolveTimingFields();
        }
        private static void ResolveTimingFields()
        {
            // The flag is set before the lookup, so a missing field stays null and its adjustment
            // is skipped from then on.
            if (_timingFieldsResolved) return;
            _timingFieldsResolved = true;
            Type t = typeof(EnemyTricycle);
            const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Instance;
            _f_bellRingDelay = t.GetField("bellRingDelay", F);
            _f_attackCooldown = t.GetField("attackCooldown", F);
            _f_lastSeenPlayerTimer = t.GetField("lastSeenPlayerTimer", F);
        }

        void Update()
        {
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f) { _glowTimer = 2f; FusionShared.ApplyMutationGlow(transform, AuraColor); }
            // This is not gated to the host, so each client sets the damage on its own copy.
            EnsureDamageBumped();
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                EnsureHealth();
                ApplyAngerTiming();
                CheckTell();
            }
        }

        private void ApplyAngerTiming()
        {
            if (_tricycle == null) return;
            try
            {
                float angerSpeedMultiplier = Mathf.Max(1f, Plugin.BelladonnaAngerSpeedMultiplier.Value);
                if (_f_bellRingDelay != null)
                {
                    float bellRingDelay = (float)_f_bellRingDelay.GetValue(_tricycle);
                    // This runs every frame, so only a value that rose since the last frame (a new
                    // roll) is divided, once. With a multiplier of 3, 0.9 becomes 0.3 and stays there.
                    if (bellRingDelay > _bellRingDelaySeen && bellRingDelay > 0.15f) _f_bellRingDelay.SetValue(_tricycle, bellRingDelay = Mathf.Max(0.15f, bellRingDelay / angerSpeedMultiplier));
                    _bellRingDelaySeen = bellRingDelay;
                }
                if (_f_attackCooldown != null)
                {
                    float attackCooldown = (float)_f_attackCooldown.GetValue(_tricycle);
                    // The same rule as the bell delay applies, with a floor of 0.3 s: a cooldown
                    // of 2 with a multiplier of 2 becomes 1.
                    if (attackCooldown > _attackCooldownSeen && attackCooldown > 0.3f) _f_attackCooldown.SetValue(_tricycle, attackCooldown = Mathf.Max(0.3f, attackCooldown / angerSpeedMultiplier));
                    _attackCooldownSeen = attackCooldown;
                }
                if (_f_lastSeenPlayerTimer != null)
                {
                    float lastSeenTimer = (float)_f_lastSeenPlayerTimer.GetValue(_tricycle);
                    // The multiplier is floored at 1, and a value of 1 leaves the timer as it is.
                    float memoryMultiplier = Mathf.Max(1f, Plugin.BelladonnaMemoryMultiplier.Value);
                    // While the timer is between 0 and 10, it gains deltaTime times (multiplier
                    // minus 1) each frame, capped at 10; with a multiplier of 3 it gains 2 s per
                    // second.
                    if (lastSeenTimer > 0f && lastSeenTimer < 10f)
                        _f_lastSeenPlayerTimer.SetValue(_tricycle, Mathf.Min(10f, lastSeenTimer + Time.deltaTime * (memoryMultiplier - 1f)));
                }
            }
            catch { }
        }

        private void CheckTell()
        {
            if (_tricycle == null) return;
            EnemyTricycle.State state = _tricycle.currentState;
            // Turning, Attack and Sleeping all count as the aggressive stretch.
            bool aggressive = state == EnemyTricycle.State.Turning || state == EnemyTricycle.State.Attack ||
                              state == EnemyTricycle.State.Sleeping;
            // Leaving those states re-arms the tell, so the next aggressive stretch rings again.
            if (!aggressive) { _tellFired = false; return; }
            if (_tellFired) return;
            _tellFired = true;
            // If a sequence is still running, the tell is used up without a new ring.
            if (!_bellSequenceRunning) StartCoroutine(ResonantBellSequence());
        }

        private IEnumerator ResonantBellSequence()
        {
            _bellSequenceRunning = true;
            Vector3 bellPosition = FusionShared.ProjectToGround(transform.position);
            float radius = Mathf.Max(2f, Plugin.BelladonnaPrimaryRingRadius.Value);
            // First wave at the bell, then a delayed echo wave under each of the nearest valuables.
            float echoRadius = Mathf.Max(2f, Plugin.BelladonnaEchoRingRadius.Value);
            float echoInterval = Mathf.Max(0.08f, Plugin.BelladonnaEchoInterval.Value);
            int damage = Mathf.Max(0, Plugin.BelladonnaBellWaveDamage.Value);
            SendBellWave(bellPosition, 0f, radius, damage, false);
            var valuables = new List<PhysGrabObject>();
            int maxEchoes = Mathf.Clamp(Plugin.BelladonnaEchoCount.Value, 1, 10);
            // Candidates come from within the primary radius around the tricycle, not the echo
            // radius.
            foreach (PhysGrabObject pgo in FusionShared.PhysObjectsInRadius(transform.position, radius))
            {
                if (pgo == null || pgo.rb == null || pgo.GetComponentInParent<ValuableObject>() == null) continue;
                valuables.Add(pgo);
            }
            // The nearest come first, and a destroyed entry sorts last.
            valuables.Sort((a, b) =>
            {
                float sqrDistanceA = a != null ? (a.transform.position - transform.position).sqrMagnitude : float.MaxValue;
                float sqrDistanceB = b != null ? (b.transform.position - transform.position).sqrMagnitude : float.MaxValue;
                return sqrDistanceA.CompareTo(sqrDistanceB);
            });

            // The count is at most the configured echo count, clamped 1 to 10, and no more than
            // the valuables found; with none found, only the primary wave is sent.
            int echoes = Mathf.Min(maxEchoes, valuables.Count);
            for (int i = 0; i < echoes; i++)
            {
                PhysGrabObject valuable = valuables[i];
                if (valuable == null) continue;
                Vector3 origin = FusionShared.ProjectToGround(valuable.transform.position);
                // Echoes start 0.35 s after the primary wave and follow one another by
                // echoInterval.
                SendBellWave(origin, 0.35f + i * echoInterval, echoRadius, damage, true);
            }
            // This waits past the last echo's start. Three echoes at 0.2 gives 1.05 s, against a
            // last start at 0.75 s.
            yield return new WaitForSeconds(0.45f + echoes * echoInterval);
            _bellSequenceRunning = false;
        }

        private void SendBellWave(Vector3 origin, float delay, float radius, int damage, bool echo)
        {
            if (SemiFunc.IsMultiplayer() && _pv != null)
                _pv.RPC(nameof(BellWaveRPC), RpcTarget.All, origin, delay, radius, damage, echo);
            else
                BellWaveRPC(origin, delay, radius, damage, echo);
        }

        [PunRPC]
        private void BellWaveRPC(Vector3 origin, float delay, float radius,
            int damage, bool echo, PhotonMessageInfo info = default)
        {
            // In multiplayer the wave is dropped unless MasterOnlyRPC accepts the sender.
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            GameObject go = new GameObject("LorratoBelladonnaFloorWave");
            BelladonnaFloorWave wave = go.AddComponent<BelladonnaFloorWave>();
            // Radius is floored at 1, and damage and delay at 0.
            wave.Initialize(origin, GetComponent<Enemy>(), transform,
                Mathf.Max(1f, radius), Mathf.Max(0, damage), Mathf.Max(0f, delay), echo);
        }

        private void EnsureDamageBumped()
        {
            if (_dmgDone) return; _dmgDone = true;
            try
            {
                EnemyParent ep = GetComponentInParent<EnemyParent>();
                // Colliders are searched under the EnableObject when there is one. Inactive
                // children are included, so ones switched on later also get the damage.
                Transform activeRoot = ep != null && ep.EnableObject != null
                    ? ep.EnableObject.transform
                    : transform;
                foreach (HurtCollider hc in activeRoot.GetComponentsInChildren<HurtCollider>(true))
                    hc.playerDamage = Plugin.BelladonnaAttackDamage.Value;
            }
            catch { }
        }

        void OnDisable()
        {
            // Clearing the flag lets a re-enabled tricycle ring again.
            StopAllCoroutines();
            _bellSequenceRunning = false;
        }

        private void EnsureHealth()
        {
            // Runs once on the host and sets current health to the maximum scaled in Awake.
            if (_hpDone || _health == null) return; _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }
    }
}
