using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    // Boomday Boy. A living player within the fuse range lights a fuse; when it burns down the
    // Boomday Boy explodes with the game's real explosion, survives it, and can go off again after
    // the cooldown. A player close to a balloon sets that balloon off; an enemy only pops it. On
    // death it detonates and its remaining balloons go off one after another (BigBang.cs patches).
    public class BoomdayBoyFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new Color(1f, 0.3f, 0.75f);
        // Explosion sizes of the core blast and of one balloon (the balloon chain in Plugin.cs
        // uses 0.7 as well).
        private const float CoreBlastSize = 1.5f;
        internal const float BalloonBlastSize = 0.7f;

        private EnemyBirthdayBoy _bday;
        private Enemy _enemy;
        private EnemyHealth _health;
        private PhotonView _pv;
        private bool _hpDone, _detonated;
        private float _glowTimer;
        // Time.time at which a lit fuse goes off; negative while no fuse burns.
        private float _fuseAt = -1f;
        private float _cooldownUntil;

        private void Awake()
        {
            _bday = GetComponent<EnemyBirthdayBoy>();
            _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            _pv = GetComponent<PhotonView>();
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier()));
            FusionShared.ApplyMutationGlow(transform, AuraColor);
        }

        // A respawned body is a fresh threat: no fuse, no cooldown, not yet detonated.
        private void OnEnable()
        {
            _detonated = false;
            _fuseAt = -1f;
            _cooldownUntil = 0f;
        }

        private void Update()
        {
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f) { _glowTimer = 2f; FusionShared.ApplyMutationGlow(transform, AuraColor); }
            if (!SemiFunc.IsMasterClientOrSingleplayer() || _bday == null) return;
            EnsureHealth();
            if (_detonated) return;

            Vector3 center = Center(_enemy, transform);
            if (_fuseAt >= 0f)
            {
                if (Time.time >= _fuseAt)
                {
                    _fuseAt = -1f;
                    _cooldownUntil = Time.time + Plugin.BoomdayExplodeCooldown.Value;
                    Explode(center, CoreBlastSize, Plugin.BoomdayCoreDamage.Value);
                    Plugin.Log.LogInfo("[BoomdayBoy] Fuse burnt down — boom!");
                }
            }
            else if (Time.time >= _cooldownUntil && FusionShared.NearestPlayer(center, Plugin.BoomdayFuseRange.Value) != null)
            {
                float fuse = Mathf.Max(0.1f, Plugin.BoomdayFuseTime.Value);
                _fuseAt = Time.time + fuse;
                if (SemiFunc.IsMultiplayer() && _pv != null)
                    _pv.RPC(nameof(BoomdayFuseRPC), RpcTarget.All, center, fuse);
                else
                    BoomdayFuseRPC(center, fuse);
                Plugin.Log.LogInfo("[BoomdayBoy] A player came close — fuse lit.");
            }

            CheckBalloons();
        }

        // A player within the touch radius sets a balloon off; an enemy other than this one only
        // pops it. The removal goes through the game's RemoveBalloon on every client, whose patch
        // explodes the balloon on the master unless the removal is manual.
        private void CheckBalloons()
        {
            if (_bday.balloons == null || _bday.balloons.Count == 0) return;
            float radius = Plugin.BoomdayBalloonTouchRadius.Value;
            EnemyParent me = GetComponentInParent<EnemyParent>();
            foreach (KeyValuePair<Vector3, GameObject> entry in new List<KeyValuePair<Vector3, GameObject>>(_bday.balloons))
            {
                if (entry.Value == null) continue;
                Vector3 at = entry.Value.transform.position;
                // Players are measured from the chest, since balloons float above the floor.
                bool player = false;
                foreach (PlayerAvatar p in FusionShared.AllPlayers())
                    if (ReworkAccess.Alive(p) && (ReworkAccess.Chest(p) - at).sqrMagnitude <= radius * radius) { player = true; break; }
                if (!player && !EnemyNear(at, radius, me)) continue;
                if (SemiFunc.IsMultiplayer() && _pv != null)
                    _pv.RPC(nameof(BoomdayBalloonRPC), RpcTarget.All, entry.Key, player);
                else
                    BoomdayBalloonRPC(entry.Key, player);
                Plugin.Log.LogInfo(player ? "[BoomdayBoy] A player touched a balloon." : "[BoomdayBoy] An enemy popped a balloon.");
            }
        }

        private static bool EnemyNear(Vector3 at, float radius, EnemyParent me)
        {
            EnemyDirector dir = EnemyDirector.instance;
            if (dir == null || dir.enemiesSpawned == null) return false;
            foreach (EnemyParent ep in dir.enemiesSpawned)
            {
                if (ep == null || ep == me) continue;
                Enemy e = ep.GetComponentInChildren<Enemy>();
                if (e == null || !e.gameObject.activeInHierarchy) continue;
                if ((Center(e, e.transform) - at).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }

        private static Vector3 Center(Enemy enemy, Transform fallback) =>
            enemy != null && enemy.CenterTransform != null ? enemy.CenterTransform.position : fallback.position;

        /// <summary>
        /// Death blast, called by the OnDeath postfix on the master: the core explodes, then the
        /// remaining balloons go off one after another.
        /// </summary>
        internal void Detonate()
        {
            if (_detonated) return;
            _detonated = true;
            _fuseAt = -1f;
            Explode(Center(_enemy, transform), CoreBlastSize, Plugin.BoomdayCoreDamage.Value);
            List<GameObject> balloons = new List<GameObject>();
            if (_bday != null && _bday.balloons != null)
                foreach (GameObject balloon in _bday.balloons.Values)
                    if (balloon != null) balloons.Add(balloon);
            Plugin.StartBalloonChain(balloons, Plugin.BoomdayBalloonDamage.Value, null, _pv);
            Plugin.Log.LogInfo($"[BoomdayBoy] Death blast — {balloons.Count} balloons follow.");
        }

        /// <summary>
        /// One balloon's blast, called by the RemoveBalloon prefix on the master.
        /// </summary>
        internal void ExplodeBalloonAt(Vector3 position)
        {
            Explode(position, BalloonBlastSize, Plugin.BoomdayBalloonDamage.Value);
            if (SemiFunc.IsMultiplayer() && _pv != null)
                _pv.RPC(nameof(BoomdayVfxRPC), RpcTarget.All, position);
            else
                BoomdayVfxRPC(position);
        }

        private void Explode(Vector3 position, float size, int damage)
        {
            if (SemiFunc.IsMultiplayer() && _pv != null)
                _pv.RPC(nameof(BoomdayExplodeRPC), RpcTarget.All, position, size, damage);
            else
                BoomdayExplodeRPC(position, size, damage);
        }

        // Enemy damage is 0, so the Boomday Boy survives its own blasts.
        [PunRPC]
        private void BoomdayExplodeRPC(Vector3 position, float size, int damage, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            FusionShared.ExplodeAuthoritative(position, size, damage, 0, null, null, 1f);
        }

        [PunRPC]
        private void BoomdayVfxRPC(Vector3 position, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            ReworkVisual.Burst(position, AuraColor, 1.5f);
        }

        // The fuse ring closes in on the Boomday Boy while the fuse burns.
        [PunRPC]
        private void BoomdayFuseRPC(Vector3 center, float seconds, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            FusionShared.SpawnWarningRing(FusionShared.ProjectToGround(center), AuraColor,
                Plugin.BoomdayFuseRange.Value, 0.3f, seconds);
        }

        [PunRPC]
        private void BoomdayBalloonRPC(Vector3 key, bool explode, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            if (_bday != null) _bday.RemoveBalloon(key, !explode);
        }

        private void EnsureHealth()
        {
            if (_hpDone || _health == null) return;
            _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }
    }
}
