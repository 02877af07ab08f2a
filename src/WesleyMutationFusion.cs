/*
 * Gives an enemy a timed special attack of one kind and spawns that attack's hazard on every
 * client. On the master or in singleplayer, Awake scales the enemy's health, and the first Update
 * after Initialize pushes that value into FusionShared.SetHealthCurrent. Update then waits for the
 * next attack time, picks the nearest player, and TriggerAttack reads and clamps the config
 * values. TriggerAttack sends WesleyAttackRPC to all clients, or calls it directly when offline.
 * Each receiver spawns the hazard locally, and the hazards only damage local players, so each
 * client applies damage to its own avatar. Live hazards are tracked in _hazards, capped at four,
 * and cleared whenever the enemy is interrupted or disabled.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    public sealed class WesleyMutationFusion : MonoBehaviour
    {
        private WesleyMutationKind _kind;
        private bool _initialized;
        private bool _hpReady;
        private bool _missingViewLogged;
        private Enemy _enemy;
        private EnemyHealth _health;
        private PhotonView _view;
        private readonly List<GameObject> _hazards = new List<GameObject>();
        private float _nextAttack;
        private float _glowTimer;

        internal WesleyMutationKind Kind { get { return _kind; } }
        /// <summary>
        /// True when the enemy is gone, inactive, despawning, stunned, or its health reports dead
        /// or deadImpulse. Any of these cancels current hazards and blocks new ones.
        /// </summary>
        private bool Interrupted
        {
            get
            {
                return _enemy == null || !_enemy.isActiveAndEnabled || _enemy.CurrentState == EnemyState.Despawn ||
                    _enemy.IsStunned() || (_health != null && (ReworkAccess.Read(_health, "dead", false) || ReworkAccess.Read(_health, "deadImpulse", false)));
            }
        }

        private void Awake()
        {
            // The components are searched for on children first and then on parents.
            _enemy = GetComponentInChildren<Enemy>(true) ?? GetComponentInParent<Enemy>();
            _health = GetComponentInChildren<EnemyHealth>(true) ?? GetComponentInParent<EnemyHealth>();
            _view = GetComponent<PhotonView>() ?? GetComponentInChildren<PhotonView>(true) ?? GetComponentInParent<PhotonView>();
            // Only the authority scales health, which avoids each client multiplying it again. At
            // least 1 HP is kept.
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier()));
        }

        /// <summary>
        /// Nothing in Update runs until this is called.
        /// </summary>
        internal void Initialize(WesleyMutationKind kind)
        {
            _kind = kind;
            _initialized = true;
            // Refreshes PUN's cached MonoBehaviours on this view so WesleyAttackRPC can be found.
            if (_view != null) _view.RefreshRpcMonoBehaviourCache();
            // Staggers the first attack by 0–2.3 s so that enemies spawned together do not fire in
            // unison. With view ID 1001 and kind value 0, 1001 ^ 397 = 612, 612 % 24 = 12, giving
            // an offset of 1.2 s.
            float offset = Mathf.Abs(((_view != null && _view.ViewID != 0 ? _view.ViewID : GetInstanceID()) ^ (((int)kind + 1) * 397)) % 24) * 0.1f;
            _nextAttack = Time.time + 3.5f + offset;
            FusionShared.ApplyMutationGlow(transform, AuraColor(kind));
        }

        private void Update()
        {
            if (!_initialized) return;
            // Runs once on the first initialized frame, after Awake's scaling, so the
            // current-health value matches the scaled health.
            if (!_hpReady)
            {
                _hpReady = true;
                if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                    FusionShared.SetHealthCurrent(_health, _health.health);
            }
            _glowTimer -= Time.deltaTime;
            // Re-applies the glow every 2 s.
            if (_glowTimer <= 0f) { _glowTimer = 2f; FusionShared.ApplyMutationGlow(transform, AuraColor(_kind)); }
            if (Interrupted)
            {
                ClearHazards();
                // Pushes the next attack at least 1 s past the interruption.
                _nextAttack = Mathf.Max(_nextAttack, Time.time + 1f);
                return;
            }
            // Only the master or singleplayer decides attacks; other clients only react to the
            // RPC.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || Time.time < _nextAttack) return;
            if (_enemy == null || _enemy.CurrentState == EnemyState.Despawn ||
                (_health != null && FusionShared.GetHealthCurrent(_health) <= 0))
            {
                _nextAttack = Time.time + 1f; return;
            }
            // In multiplayer without a valid view the RPC cannot be sent. The warning is logged
            // once and the check is retried every 5 s.
            if (SemiFunc.IsMultiplayer() && (_view == null || _view.ViewID == 0))
            {
                if (!_missingViewLogged) { _missingViewLogged = true; Plugin.Log.LogWarning("[Wesley Mutations] Enemy has no usable PhotonView; optional attack disabled to prevent desync."); }
                _nextAttack = Time.time + 5f;
                return;
            }
            var target = FusionShared.NearestPlayer(transform.position, Mathf.Max(4f, Plugin.WesleyTargetRange.Value));
            if (target == null) { _nextAttack = Time.time + 1f; return; }
            TriggerAttack(target);
            // The cooldown floor is 3 s. Barrage is 1.5 s faster and Effigy 2 s slower, then 0–1.5
            // s of jitter is added. A cooldown of 6 gives Barrage 4.5 s plus jitter, while a
            // cooldown of 3 still gives Barrage 3 s.
            float cooldown = Mathf.Max(3f, Plugin.WesleyAttackCooldown.Value);
            float extra = (_kind == WesleyMutationKind.Barrage ? -1.5f : 0f) + (_kind == WesleyMutationKind.Effigy ? 2f : 0f);
            _nextAttack = Time.time + Mathf.Max(3f, cooldown + extra) + UnityEngine.Random.Range(0f, 1.5f);
        }

        /// <summary>
        /// Fixes every parameter on the authority so that all clients spawn identical hazards.
        /// </summary>
        private void TriggerAttack(PlayerAvatar target)
        {
            Vector3 origin = _enemy != null && _enemy.CenterTransform != null ? _enemy.CenterTransform.position : transform.position + Vector3.up;
            Vector3 point = FusionShared.ProjectToGround(target.transform.position);
            Vector3 direction = (target.transform.position + Vector3.up * 0.8f) - origin;
            // Only Barrage keeps the vertical aim toward the target's chest height (0.8 up); the
            // other kinds aim flat.
            if (_kind != WesleyMutationKind.Barrage) direction.y = 0f;
            // A target standing on the origin would give a zero vector, so the enemy's forward is
            // used instead.
            if (direction.sqrMagnitude < 0.01f) direction = transform.forward;
            direction.Normalize();
            int targetView = target.photonView != null ? target.photonView.ViewID : 0;
            float warning = Mathf.Max(0.45f, Plugin.WesleyWarningSeconds.Value);
            float extent, secondary;
            int damage;
            // extent is a radius, length or escape distance depending on the kind. secondary is
            // the Scrambler force or the beam half-width, and 0 where unused. Each config value
            // has a floor.
            switch (_kind)
            {
                case WesleyMutationKind.Hydroshock:
                    extent = Mathf.Max(3f, Plugin.HydroshockRadius.Value); secondary = 0f; damage = Mathf.Max(0, Plugin.HydroshockDamage.Value); break;
                case WesleyMutationKind.Flashpoint:
                    extent = Mathf.Max(1.5f, Plugin.FlashpointRadius.Value); secondary = 0f; damage = Mathf.Max(0, Plugin.FlashpointDamage.Value); break;
                case WesleyMutationKind.Scrambler:
                    extent = Mathf.Max(3f, Plugin.ScramblerRadius.Value); secondary = Mathf.Max(0f, Plugin.ScramblerForce.Value); damage = Mathf.Max(0, Plugin.ScramblerDamage.Value); break;
                case WesleyMutationKind.Crossfire:
                    extent = Mathf.Max(4f, Plugin.CrossfireLength.Value); secondary = Mathf.Max(0.2f, Plugin.CrossfireHalfWidth.Value); damage = Mathf.Max(0, Plugin.CrossfireDamage.Value); break;
                case WesleyMutationKind.Barrage:
                    extent = Mathf.Max(6f, Plugin.BarrageLength.Value); secondary = Mathf.Max(0.15f, Plugin.BarrageHalfWidth.Value); damage = Mathf.Max(0, Plugin.BarrageDamage.Value); break;
                default:
                    extent = Mathf.Max(2f, Plugin.EffigyEscapeDistance.Value); secondary = 0f; damage = Mathf.Max(0, Plugin.EffigyDamage.Value); break;
            }
            if (SemiFunc.IsMultiplayer() && _view != null)
                _view.RPC("WesleyAttackRPC", RpcTarget.All, (int)_kind, origin, point, direction, targetView, warning, extent, secondary, damage);
            else WesleyAttackRPC((int)_kind, origin, point, direction, targetView, warning, extent, secondary, damage, default(PhotonMessageInfo));
        }

        [PunRPC]
        private void WesleyAttackRPC(int kindValue, Vector3 origin, Vector3 target, Vector3 forward, int targetViewId, float warning, float extent, float secondary, int damage, PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            // In multiplayer, only the master is accepted as sender.
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            // Re-checked on each receiver, since the local enemy may already be interrupted or a
            // different kind.
            if (!_initialized || Interrupted || kindValue != (int)_kind || kindValue < 0 || kindValue > 5) return;
            // Destroyed hazards compare equal to null in Unity and are pruned before the cap is
            // applied; at most four live hazards are kept per enemy.
            _hazards.RemoveAll(item => item == null);
            if (_hazards.Count >= 4) return;
            // Values are clamped again on receipt with the same floors the hazards need.
            GameObject hazard = SpawnHazard((WesleyMutationKind)kindValue, origin, target, forward, targetViewId, Mathf.Max(.45f, warning), Mathf.Max(.1f, extent), Mathf.Max(0f, secondary), Mathf.Max(0, damage));
            if (hazard != null) _hazards.Add(hazard);
        }

        private GameObject SpawnHazard(WesleyMutationKind kind, Vector3 origin, Vector3 target, Vector3 forward, int targetViewId, float warning, float extent, float secondary, int damage)
        {
            switch (kind)
            {
                // Hydroshock and Scrambler centre on the ground under the enemy, and Flashpoint on
                // the target's ground point. Crossfire and Barrage use the aim direction, and
                // Effigy receives the target's view ID.
                case WesleyMutationKind.Hydroshock: { var hazard = new GameObject("LorratoWesleyHydroshock"); hazard.AddComponent<WesleyHydroshockHazard>().Initialize(FusionShared.ProjectToGround(origin), _enemy, warning, extent, damage); return hazard; }
                case WesleyMutationKind.Flashpoint: { var hazard = new GameObject("LorratoWesleyFlashpoint"); hazard.AddComponent<WesleyFlashpointHazard>().Initialize(target, _enemy, warning, extent, damage); return hazard; }
                case WesleyMutationKind.Scrambler: { var hazard = new GameObject("LorratoWesleyScrambler"); hazard.AddComponent<WesleyScramblerHazard>().Initialize(FusionShared.ProjectToGround(origin), _enemy, warning, extent, secondary, damage); return hazard; }
                case WesleyMutationKind.Crossfire: { var hazard = new GameObject("LorratoWesleyCrossfire"); hazard.AddComponent<WesleyCrossfireHazard>().Initialize(target, forward, _enemy, warning, extent, secondary, damage); return hazard; }
                case WesleyMutationKind.Barrage: { var hazard = new GameObject("LorratoWesleyBarrage"); hazard.AddComponent<WesleyBarrageHazard>().Initialize(origin, forward, _enemy, warning, extent, secondary, damage); return hazard; }
                default: { var hazard = new GameObject("LorratoWesleyEffigy"); hazard.AddComponent<WesleyEffigyHazard>().Initialize(targetViewId, target, _enemy, warning, extent, damage); return hazard; }
            }
        }

        private void ClearHazards()
        {
            foreach (GameObject hazard in _hazards)
                if (hazard != null) { hazard.SetActive(false); Destroy(hazard); }
            _hazards.Clear();
        }

        private void OnDisable() { ClearHazards(); }

        /// <summary>
        /// Returns the colour for each kind; any value not listed gets the last colour.
        /// </summary>
        internal static Color AuraColor(WesleyMutationKind kind)
        {
            if (kind == WesleyMutationKind.Hydroshock) return new Color(.05f, .7f, 1f);
            if (kind == WesleyMutationKind.Flashpoint) return new Color(1f, .28f, .02f);
            if (kind == WesleyMutationKind.Scrambler) return new Color(.25f, 1f, .35f);
            if (kind == WesleyMutationKind.Crossfire) return new Color(1f, .05f, .2f);
            if (kind == WesleyMutationKind.Barrage) return new Color(1f, .78f, .08f);
            return new Color(.8f, .15f, 1f);
        }
    }
}
