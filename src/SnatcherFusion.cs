using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    // Snatcher. The instant the Hidden takes hold of a player to carry them off, that player takes
    // the configured damage, once per snatch, on the client that owns them.
    public class SnatcherFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new Color(0.55f, 0.15f, 1f); // violet
        private EnemyHidden _hidden;
        private Enemy _enemy;
        private EnemyHealth _health;
        private PhotonView _pv;
        private bool _hpDone;
        private float _glowTimer;
        // The player held in the current snatch; null while the Hidden holds nobody.
        private PlayerAvatar _snatched;

        private void Awake()
        {
            _hidden = GetComponent<EnemyHidden>();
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
            if (!SemiFunc.IsMasterClientOrSingleplayer() || _hidden == null) return;
            EnsureHealth();
            // A snatch lasts from the pickup through the carry; the hit lands when it starts.
            EnemyHidden.State state = _hidden.currentState;
            PlayerAvatar held = state == EnemyHidden.State.PlayerPickup || state == EnemyHidden.State.PlayerMove
                ? _hidden.playerTarget : null;
            if (held == _snatched) return;
            _snatched = held;
            if (held == null) return;
            int id = ReworkAccess.PlayerId(held);
            if (SemiFunc.IsMultiplayer() && _pv != null)
                _pv.RPC(nameof(SnatchRPC), RpcTarget.All, id);
            else
                SnatchRPC(id);
            Plugin.Log.LogInfo("[Snatcher] Whisked a player away.");
        }

        [PunRPC]
        private void SnatchRPC(int playerId, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            PlayerAvatar player = ReworkAccess.Player(playerId);
            // Only the client that owns the snatched player hurts it.
            if (player == null || !FusionShared.IsLocalPlayer(player)) return;
            FusionShared.HurtOwnedPlayer(player, Plugin.SnatcherDamage.Value, transform.position, _enemy);
        }

        private void EnsureHealth()
        {
            if (_hpDone || _health == null) return;
            _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }
    }
}
