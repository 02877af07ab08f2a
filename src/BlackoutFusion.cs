using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    // Blackout. While the Robe hunts, the master switches its darkness field on. Every client then
    // dims the active lights around it and gives them back their intensity once they leave the
    // field, the hunt ends or the Robe is gone. On the master the Robe also moves faster while the
    // field is on.
    public class BlackoutFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new Color(0.35f, 0.05f, 0.55f);

        /// <summary>
        /// Each dimmed light with the intensity it had before, so it gets back exactly that.
        /// </summary>
        private readonly Dictionary<Light, float> _dimmed = new Dictionary<Light, float>();
        private EnemyRobe _robe;
        private Enemy _enemy;
        private EnemyHealth _health;
        private PhotonView _pv;
        private bool _hpDone;
        private float _glowTimer;
        private float _scanTimer;
        private bool _hunting;
        private bool _field;
        private float _baseSpeed = -1f;

        private void Awake()
        {
            _robe = GetComponent<EnemyRobe>();
            _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            _pv = GetComponent<PhotonView>();
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier()));
            FusionShared.ApplyMutationGlow(transform, AuraColor);
        }

        private void Update()
        {
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f) { _glowTimer = 2f; FusionShared.ApplyMutationGlow(transform, AuraColor); }
            if (SemiFunc.IsMasterClientOrSingleplayer() && _robe != null)
            {
                EnsureHealth();
                // Only a change of the hunt is sent, so the field follows the hunt on every client.
                EnemyRobe.State state = _robe.currentState;
                bool hunting = state == EnemyRobe.State.TargetPlayer || state == EnemyRobe.State.LookUnder ||
                    state == EnemyRobe.State.Attack;
                if (hunting != _hunting)
                {
                    _hunting = hunting;
                    if (SemiFunc.IsMultiplayer() && _pv != null)
                        _pv.RPC(nameof(BlackoutFieldRPC), RpcTarget.All, hunting);
                    else
                        BlackoutFieldRPC(hunting);
                }
                if (_field) SpeedUp();
            }
            if (!_field) return;
            _scanTimer -= Time.deltaTime;
            if (_scanTimer > 0f) return;
            _scanTimer = Mathf.Max(0.05f, Plugin.BlackoutRefreshInterval.Value);
            Scan();
        }

        [PunRPC]
        private void BlackoutFieldRPC(bool active, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            _field = active;
            // The first scan comes at once; an ended field gives every light back.
            _scanTimer = 0f;
            if (!active)
            {
                RestoreAll();
                RestoreSpeed();
            }
            if (SemiFunc.IsMasterClientOrSingleplayer())
                Plugin.Log.LogInfo(active ? "[Blackout] The Robe hunts — the lights around it go dark." : "[Blackout] The hunt ended — the lights come back.");
        }

        private void Scan()
        {
            float radius = Mathf.Max(0f, Plugin.BlackoutRadius.Value);
            float multiplier = Mathf.Clamp01(Plugin.BlackoutLightMultiplier.Value);
            Vector3 center = transform.position;
            var inField = new HashSet<Light>();
            foreach (Light light in FindObjectsOfType<Light>())
            {
                if (light == null || !light.isActiveAndEnabled || FusionShared.IsMutationGlow(light)) continue;
                if ((light.transform.position - center).sqrMagnitude > radius * radius) continue;
                inField.Add(light);
                if (_dimmed.ContainsKey(light)) continue;
                _dimmed[light] = light.intensity;
                light.intensity *= multiplier;
            }
            // A light that went out of the field, or was switched off, has its intensity back.
            foreach (Light light in new List<Light>(_dimmed.Keys))
            {
                if (inField.Contains(light)) continue;
                if (light != null) light.intensity = _dimmed[light];
                _dimmed.Remove(light);
            }
        }

        private void RestoreAll()
        {
            foreach (KeyValuePair<Light, float> pair in _dimmed)
                if (pair.Key != null) pair.Key.intensity = pair.Value;
            _dimmed.Clear();
        }

        private void SpeedUp()
        {
            UnityEngine.AI.NavMeshAgent agent = Agent();
            if (agent == null) return;
            bool first = _baseSpeed < 0f;
            if (first) _baseSpeed = agent.speed;
            agent.speed = _baseSpeed * Mathf.Max(0.1f, Plugin.BlackoutSpeedMultiplier.Value);
            if (first) Plugin.Log.LogInfo($"[Blackout] Pursuit speed {_baseSpeed:0.##} -> {agent.speed:0.##}.");
        }

        private void RestoreSpeed()
        {
            UnityEngine.AI.NavMeshAgent agent = Agent();
            if (agent != null && _baseSpeed >= 0f) agent.speed = _baseSpeed;
            _baseSpeed = -1f;
        }

        private UnityEngine.AI.NavMeshAgent Agent()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || _enemy == null) return null;
            return _enemy.GetComponentInChildren<UnityEngine.AI.NavMeshAgent>();
        }

        private void EnsureHealth()
        {
            if (_hpDone || _health == null) return;
            _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }

        /// <summary>
        /// A Robe that is gone gives every light back. The master sends the field again on the next
        /// hunt.
        /// </summary>
        private void OnDisable()
        {
            RestoreAll();
            RestoreSpeed();
            _field = false;
            _hunting = false;
        }
    }
}
