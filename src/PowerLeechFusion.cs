/*
 * Makes an enemy drain nearby item batteries. Every client reapplies the aura glow. The rest of
 * Update runs only on the host: it refreshes the cached battery list, drains each charged battery
 * in range, and sends a warning-ring pulse while draining. Health is scaled once in Awake, and
 * current health is set to match once in the first host Update.
 */
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    public sealed class PowerLeechFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new Color(0.20f, 0.90f, 1f);

        private readonly List<ItemBattery> _batteries = new List<ItemBattery>();
        private EnemyTick _tick;
        private Enemy _enemy;
        private EnemyHealth _health;
        private PhotonView _view;
        private bool _healthInitialized;
        private float _refreshTimer;
        private float _glowTimer;
        private float _pulseTimer;

        private void Awake()
        {
            _tick = GetComponent<EnemyTick>();
            _enemy = _tick != null ? _tick.enemy : GetComponent<Enemy>();
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            _view = GetComponent<PhotonView>();
            // Refreshing the cache adds this component's PowerLeechPulseRPC to the view's RPC
            // lookup.
            if (_view != null) _view.RefreshRpcMonoBehaviourCache();
            // Only the host scales health, with a minimum of 1. For example, 100 at a multiplier
            // of 1.5 becomes 150.
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier()));
            FusionShared.ApplyMutationGlow(transform, AuraColor);
        }

        private void Update()
        {
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f)
            {
                _glowTimer = 2f;
                FusionShared.ApplyMutationGlow(transform, AuraColor);
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer() || _tick == null) return;
            // Runs before the state checks, so health is set even while stunned or outside a
            // level.
            EnsureHealth();
            if (!SemiFunc.RunIsLevel() || _tick.currentState == EnemyTick.State.Despawn ||
                (_enemy != null && _enemy.IsStunned()) ||
                (_health != null && FusionShared.GetHealthCurrent(_health) <= 0)) return;

            float radius = Plugin.PowerLeechRadius.Value;
            float drain = Plugin.PowerLeechDrainPerSecond.Value;
            // NaN or infinite settings cancel draining. Otherwise the radius is clamped to 0–50
            // and the drain to 0–100, and a value of zero also cancels.
            if (float.IsNaN(radius) || float.IsInfinity(radius) ||
                float.IsNaN(drain) || float.IsInfinity(drain)) return;
            radius = Mathf.Clamp(radius, 0f, 50f);
            drain = Mathf.Clamp(drain, 0f, 100f);
            if (radius <= 0f || drain <= 0f) return;

            _refreshTimer -= Time.deltaTime;
            // The battery scan runs at most every 0.5 s. Between scans, destroyed batteries are
            // skipped by the null check.
            if (_refreshTimer <= 0f)
            {
                _refreshTimer = 0.5f;
                _batteries.Clear();
                _batteries.AddRange(FindObjectsOfType<ItemBattery>());
            }

            int drained = 0;
            float radiusSquared = radius * radius;
            foreach (ItemBattery battery in _batteries)
            {
                if (battery == null || !battery.isActiveAndEnabled || battery.batteryLife <= 0f) continue;
                if (!InRange(battery, transform.position, radiusSquared)) continue;
                battery.Drain(drain);
                drained++;
            }

            _pulseTimer -= Time.deltaTime;
            // The timer keeps counting down while nothing drains, so the first drain pulses at
            // once. After that, pulses come at most once per second.
            if (drained > 0 && _pulseTimer <= 0f)
            {
                _pulseTimer = 1f;
                if (SemiFunc.IsMultiplayer() && _view != null)
                    _view.RPC(nameof(PowerLeechPulseRPC), RpcTarget.All, radius);
                else PowerLeechPulseRPC(radius);
            }
        }

        /// <summary>
        /// An equipped battery is measured at its owner and is never in range when the owner is
        /// missing or disabled. With radius 10, radiusSquared is 100, so a battery 8 m away (64) is
        /// in range.
        /// </summary>
        internal static bool InRange(ItemBattery battery, Vector3 center, float radiusSquared)
        {
            ItemEquippable equipped = battery.GetComponent<ItemEquippable>();
            if (equipped != null && equipped.IsEquipped())
            {
                PlayerAvatar owner = equipped.GetOwnerPlayerAvatar();
                return owner != null && !FusionShared.IsPlayerDisabled(owner) &&
                    (owner.transform.position - center).sqrMagnitude <= radiusSquared;
            }
            return (battery.transform.position - center).sqrMagnitude <= radiusSquared;
        }

        [PunRPC]
        private void PowerLeechPulseRPC(float radius, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            // The ring is sized from the radius: a quarter of it, but at least 0.15, plus the
            // radius itself.
            FusionShared.SpawnWarningRing(FusionShared.ProjectToGround(transform.position), AuraColor,
                Mathf.Max(0.15f, radius * 0.25f), radius, 0.7f);
        }

        private void EnsureHealth()
        {
            // Runs only once, and after the Awake health scaling.
            if (_healthInitialized || _health == null) return;
            _healthInitialized = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }

        private void OnDisable()
        {
            // Resetting the timers makes a re-enabled leech rescan and allow a pulse right away.
            _batteries.Clear();
            _refreshTimer = 0f;
            _pulseTimer = 0f;
        }
    }
}
