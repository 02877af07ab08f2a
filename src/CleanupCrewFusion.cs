using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    // Meltdown Crew. When the crew throws its head, the master adds two extra heads to the volley,
    // a slow one and a fast one; the vanilla head stays the third.
    public class CleanupCrewFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new Color(0.55f, 1f, 0.1f); // toxic green
        private EnemyBombThrower _thrower;
        private EnemyHealth _health;
        private bool _hpDone;
        private float _glowTimer;
        private bool _volleyThrown;

        private void Awake()
        {
            _thrower = GetComponent<EnemyBombThrower>();
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier()));
            FusionShared.ApplyMutationGlow(transform, AuraColor);
        }

        private void Update()
        {
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f) { _glowTimer = 2f; FusionShared.ApplyMutationGlow(transform, AuraColor); }
            if (!SemiFunc.IsMasterClientOrSingleplayer() || _thrower == null) return;
            EnsureHealth();
            // Leaving the throw state re-arms the volley, so each throw adds exactly two heads.
            if (_thrower.currentState != EnemyBombThrower.State.Throw) { _volleyThrown = false; return; }
            if (_volleyThrown) return;
            _volleyThrown = true;
            ThrowExtraHeads();
        }

        private void ThrowExtraHeads()
        {
            Vector3 origin = _thrower.head != null ? _thrower.head.transform.position : transform.position + Vector3.up * 1.5f;
            PlayerAvatar target = FusionShared.NearestPlayer(origin, 40f);
            Vector3 forward = target != null ? target.transform.position - origin : transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) forward = transform.forward;
            forward.Normalize();
            // The two heads start 0.6 m to either side of the vanilla head.
            Vector3 side = Vector3.Cross(Vector3.up, forward) * 0.6f;
            Quaternion rotation = Quaternion.LookRotation(forward);
            Plugin.SpawnMeltdownHead(origin - side, rotation, forward, Plugin.MeltdownSlowSpeed.Value);
            Plugin.SpawnMeltdownHead(origin + side, rotation, forward, Plugin.MeltdownFastSpeed.Value);
            Plugin.Log.LogInfo("[MeltdownCrew] Three-head volley!");
        }

        private void EnsureHealth()
        {
            if (_hpDone || _health == null) return;
            _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }
    }

    // Drives one extra head on the client that spawned it (the master): it chases the nearest
    // player at BaseHeadSpeed x factor and detonates after HeadFlightSeconds on every client.
    public class MeltdownExtraHead : MonoBehaviour
    {
        // Steering of every head, in m/s per second; the fast head adds FastHeadHomingForce per
        // (factor - 1) on top.
        private const float BaseHoming = 6f;
        private const float BlastSize = 1.2f;
        private Rigidbody _rb;
        private PhotonView _pv;
        private float _factor, _flight;
        private Vector3 _launchedAt;
        private bool _launched;

        private void Awake()
        {
            _rb = GetComponent<Rigidbody>();
            _pv = GetComponent<PhotonView>();
        }

        internal void Launch(float factor, Vector3 forward)
        {
            _factor = Mathf.Max(0.05f, factor);
            _flight = 0f;
            _launched = true;
            _launchedAt = transform.position;
            // The head flies: the homing below steers it in all three directions.
            _rb.isKinematic = false;
            _rb.useGravity = false;
            forward.y = 0f;
            _rb.velocity = forward.normalized * MaxSpeed;
        }

        private float MaxSpeed => Mathf.Max(0.1f, Plugin.MeltdownBaseSpeed.Value * _factor);

        private void FixedUpdate()
        {
            if (!_launched) return;
            _flight += Time.fixedDeltaTime;
            if (_flight >= Plugin.MeltdownHeadFlightSeconds.Value)
            {
                _launched = false;
                Detonate();
                return;
            }
            PlayerAvatar target = FusionShared.NearestPlayer(_rb.position, 100f);
            if (target != null)
            {
                // Steers the velocity toward the player at most `homing` m/s per second, slowing
                // down in the last metres so that the head stays on the player until it goes off.
                float homing = BaseHoming + Plugin.MeltdownHomingForce.Value * Mathf.Max(0f, _factor - 1f);
                Vector3 to = ReworkAccess.Chest(target) - _rb.position;
                Vector3 desired = to.normalized * Mathf.Min(MaxSpeed, to.magnitude * 2f);
                _rb.AddForce(Vector3.ClampMagnitude(desired - _rb.velocity, homing * Time.fixedDeltaTime), ForceMode.VelocityChange);
            }
            // The horizontal speed is capped at BaseHeadSpeed x factor.
            Vector3 velocity = _rb.velocity;
            Vector3 flat = Vector3.ClampMagnitude(new Vector3(velocity.x, 0f, velocity.z), MaxSpeed);
            _rb.velocity = new Vector3(flat.x, velocity.y, flat.z);
        }

        private void Detonate()
        {
            Vector3 at = transform.position;
            Plugin.Log.LogInfo($"[MeltdownCrew] Extra head (factor {_factor}) detonates at {at}, {Vector3.Distance(_launchedAt, at):0.0} m from its launch point.");
            if (SemiFunc.IsMultiplayer() && _pv != null)
                _pv.RPC(nameof(MeltdownHeadExplodeRPC), RpcTarget.All, at);
            else
                MeltdownHeadExplodeRPC(at);
        }

        // Every client spawns the game's explosion and removes its copy of the head.
        [PunRPC]
        private void MeltdownHeadExplodeRPC(Vector3 position, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            FusionShared.ExplodeAuthoritative(position, BlastSize, Plugin.MeltdownHeadDamage.Value, 0, null, null, 1f);
            Destroy(gameObject);
        }
    }
}
