/*
 * Adds a gravity well to the Bowtie while it is in its HornFX state. During the horn, Update
 * redraws a warning ring every 0.65 s, and it calls ReleaseOrbit when the state leaves HornFX.
 * FixedUpdate pulls players toward the centre and, on the host, drags and circles valuables,
 * recording each one in _orbiting. ReleaseOrbit then throws every recorded valuable at players in
 * turn and empties the set. Each client pulls its own avatar, while valuables are moved only by
 * the host.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    // Singularity. During the Bowtie's horn phase a gravity vortex pulls players and
    // orbits nearby valuables, which are flung at players when the horn phase ends.
    public class SingularityFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new Color(0.35f, 0.05f, 0.75f); // void purple

        private EnemyBowtie _bowtie;
        private Enemy _enemy;
        private EnemyHealth _health;
        private bool _hpDone;
        private float _glowTimer, _ringTimer, _worldPullTimer;
        private EnemyBowtie.State _previousState;
        private bool _stateInitialized;
        private readonly HashSet<PhysGrabObject> _orbiting = new HashSet<PhysGrabObject>();

        void Awake()
        {
            _bowtie = GetComponent<EnemyBowtie>();
            _enemy = GetComponent<Enemy>();
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            // Health is scaled once on the host, rounded and floored at 1.
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier()));
            FusionShared.ApplyMutationGlow(transform, AuraColor);
        }

        void Update()
        {
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f) { _glowTimer = 2f; FusionShared.ApplyMutationGlow(transform, AuraColor); }
            if (SemiFunc.IsMasterClientOrSingleplayer()) EnsureHealth();
            if (_bowtie == null) return;

            EnemyBowtie.State state = _bowtie.currentState;
            // The first state seen is only recorded, so no release fires on the first frame.
            if (!_stateInitialized) { _previousState = state; _stateInitialized = true; }
            else if (state != _previousState)
            {
                // Release happens on any exit from HornFX, whatever state follows.
                if (_previousState == EnemyBowtie.State.HornFX && state != EnemyBowtie.State.HornFX)
                    ReleaseOrbit();
                _previousState = state;
            }
            // Outside the horn both timers are zeroed, so the ring and the world pull fire at once
            // when the next horn starts.
            if (state != EnemyBowtie.State.HornFX) { _ringTimer = 0f; _worldPullTimer = 0f; return; }
            _ringTimer -= Time.deltaTime;
            if (_ringTimer <= 0f)
            {
                _ringTimer = 0.65f;
                float radius = Mathf.Max(1f, Plugin.SingularityPullRadius.Value);
                FusionShared.SpawnWarningRing(Center(), AuraColor, radius, 0.35f, 0.65f);
            }
        }

        void FixedUpdate()
        {
            if (_bowtie == null || _bowtie.currentState != EnemyBowtie.State.HornFX) return;
            Vector3 center = Center();
            float radius = Mathf.Max(0.5f, Plugin.SingularityPullRadius.Value);
            float pull = Mathf.Max(0f, Plugin.SingularityPullForce.Value);

            foreach (PlayerAvatar player in FusionShared.AllPlayers())
            {
                if (player == null || FusionShared.IsPlayerDisabled(player)) continue;
                // In multiplayer only the locally owned avatar is pushed, so each client moves its
                // own player.
                if (SemiFunc.IsMultiplayer() && (player.photonView == null || !player.photonView.IsMine)) continue;
                PhysGrabObject grab = FusionShared.GetPlayerPhysGrabObject(player);
                if (grab == null || grab.rb == null) continue;
                Vector3 offset = center - grab.rb.worldCenterOfMass;
                float dist = offset.magnitude;
                if (dist <= 0.1f || dist > radius) continue;
                // Strength rises toward the centre. With a radius of 6 m, a player 3 m away gets t
                // of 0.5 and 0.675 of the pull; one at the edge gets 0.35.
                float t = 1f - dist / radius;
                grab.rb.AddForce(offset.normalized * pull * Mathf.Lerp(0.35f, 1f, t), ForceMode.Acceleration);
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            _worldPullTimer -= Time.fixedDeltaTime;
            // Valuables are moved in steps every 0.08 s rather than every physics tick.
            if (_worldPullTimer > 0f) return;
            _worldPullTimer = 0.08f;

            foreach (PhysGrabObject pgo in FusionShared.PhysObjectsInRadius(center, radius))
            {
                if (pgo == null || pgo.rb == null) continue;
                // Player bodies and non-valuables are skipped. Every valuable found in range is
                // kept in _orbiting, even one too near the centre to push.
                if (pgo.GetComponentInParent<PlayerAvatar>() != null) continue;
                if (pgo.GetComponentInParent<ValuableObject>() == null) continue;
                _orbiting.Add(pgo);
                Vector3 offset = center - pgo.rb.worldCenterOfMass;
                float dist = offset.magnitude;
                if (dist <= 0.1f) continue;
                Vector3 pullDir = offset.normalized;
                // Crossing up with the inward direction gives a horizontal tangent, so objects
                // circle the centre about the vertical axis.
                Vector3 orbitDir = Vector3.Cross(Vector3.up, pullDir).normalized;
                pgo.OverrideZeroGravity(0.2f);
                // The velocity change is scaled by the 0.08 step just set, so a pull of 10 adds
                // 0.8 m/s inward per step.
                pgo.rb.AddForce((pullDir * pull + orbitDir * Mathf.Max(0f, Plugin.SingularityOrbitForce.Value)) * _worldPullTimer, ForceMode.VelocityChange);
            }
        }

        private void ReleaseOrbit()
        {
            Vector3 center = Center();
            // The white flash ring shows on every client; the throwing below is host-only.
            FusionShared.SpawnWarningRing(FusionShared.ProjectToGround(center), Color.white,
                Mathf.Max(0.5f, Plugin.SingularityPullRadius.Value), 0.1f, 0.35f);
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            int i = 0;
            // A copy of the set is iterated. Valuables that are gone or being held are skipped,
            // but they are still cleared afterwards.
            foreach (PhysGrabObject pgo in new List<PhysGrabObject>(_orbiting))
            {
                if (pgo == null || pgo.rb == null || pgo.grabbed) continue;
                var players = FusionShared.AllPlayers();
                // Targets are taken round-robin over thrown valuables, so with two players the
                // first, third and fifth thrown go to the first player.
                PlayerAvatar target = players.Count > 0 ? players[i++ % players.Count] : null;
                Vector3 direction = target != null
                    ? target.transform.position + Vector3.up - pgo.rb.worldCenterOfMass
                    : pgo.rb.worldCenterOfMass - center;
                if (direction.sqrMagnitude < 0.01f) direction = transform.forward;
                try { pgo.ResetMass(); pgo.ResetIndestructible(); } catch { }
                pgo.rb.velocity *= 0.15f;
                // The launch grows with the body's mass, floored at 0.5, and the impulse is capped
                // at 140; a force of 20 on a 10 kg object would give 200 and is cut to 140.
                float launch = Mathf.Max(1f, Plugin.SingularityLaunchForce.Value) * Mathf.Max(0.5f, pgo.rb.mass);
                pgo.rb.AddForce(direction.normalized * Mathf.Min(launch, 140f), ForceMode.Impulse);
                FusionShared.BoostThrownImpact(pgo,
                    Mathf.Max(1f, Plugin.SingularityImpactMultiplier.Value), 3.5f);
            }
            _orbiting.Clear();
            Plugin.Log.LogInfo("[Singularity] Released its orbital debris barrage.");
        }

        private Vector3 Center()
        {
            if (_enemy != null && _enemy.CenterTransform != null)
                return _enemy.CenterTransform.position;
            return transform.position;
        }

        private void EnsureHealth()
        {
            if (_hpDone || _health == null) return;
            _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }

        /// <summary>
        /// Disabling forgets the recorded valuables without throwing them.
        /// </summary>
        void OnDisable() => _orbiting.Clear();
    }
}
