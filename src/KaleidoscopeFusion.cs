/*
 * Scales a beamer enemy's health and, on the master client or in singleplayer, fires prism sweep
 * volleys on a timer while EnemyBeamer is in the AimTrain state. FireVolley reads the reflected
 * "hitPosition" as the target, falling back to the nearest player when the point is too close or
 * too far. It then flattens the direction and sends an RPC that spawns a KaleidoscopePrismSweep on
 * every client. Each component keeps at most two live sweeps. Leaving AimTrain zeroes the timer,
 * so the next AimTrain fires at once.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

public class KaleidoscopeFusion : MonoBehaviour
{
    internal static readonly Color AuraColor = new(0.10f, 0.95f, 1.00f);
    private static FieldInfo? _hitPositionField;

    /// <summary>
    /// Sweeps spawned by this component on this client, used for the cap and for cleanup on
    /// disable.
    /// </summary>
    private readonly List<KaleidoscopePrismSweep> _prisms = [];
    private EnemyBeamer? _beamer;
    private Enemy? _enemy;
    private EnemyHealth? _health;
    private Photon.Pun.PhotonView? _pv;
    private bool _hpDone;
    private float _glowTimer;
    private float _volleyTimer;

    private void Awake()
    {
        _beamer = GetComponent<EnemyBeamer>();
        // Looks for the Enemy on this object first, then on its parents.
        _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
        _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
        _pv = GetComponent<Photon.Pun.PhotonView>();
        _hitPositionField ??= typeof(EnemyBeamer).GetField("hitPosition", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
        {
            _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier()));
        }
        FusionShared.ApplyMutationGlow(transform, AuraColor);
    }

    private void Update()
    {
        _glowTimer -= Time.deltaTime;
        if (_glowTimer <= 0f)
        {
            _glowTimer = 2.0f;
            FusionShared.ApplyMutationGlow(transform, AuraColor);
        }
        if (!SemiFunc.IsMasterClientOrSingleplayer() || _beamer == null)
        {
            return;
        }
        EnsureHealth();

        // Zeroing the timer outside AimTrain makes the first AimTrain frame fire immediately.
        if (_beamer.currentState != EnemyBeamer.State.AimTrain)
        {
            _volleyTimer = 0f;
            return;
        }
        _volleyTimer -= Time.deltaTime;
        if (_volleyTimer > 0f)
        {
            return;
        }
        // For example, a warning of 1 and a sweep of 3 give 1 + 3 + 0.4 = 4.4 seconds between
        // volleys; this interval uses a 0.4-second warning floor, while the prism's own warning is
        // floored at 0.1.
        _volleyTimer = Mathf.Max(0.4f, Plugin.KaleidoscopeWarningSeconds.Value) + Mathf.Max(1f, Plugin.KaleidoscopeSweepSeconds.Value) + 0.4f;
        FireVolley();
    }

    private void FireVolley()
    {
        // The volley originates from the enemy's center transform when available, otherwise from
        // this transform.
        Vector3 source = _enemy != null && _enemy.CenterTransform != null ? _enemy.CenterTransform.position : transform.position;
        Vector3 target = ReadImpactPoint();
        // Squared limits: points closer than 0.5 units or farther than 80 units are replaced by
        // the nearest player within 60 units.
        if ((target - source).sqrMagnitude < 0.25f || (target - source).sqrMagnitude > 6400f)
        {
            // With no player in range the volley is skipped, but the timer has already been reset,
            // so the next try waits a full interval.
            PlayerAvatar? player = FusionShared.NearestPlayer(source, 60f);
            if (player == null)
            {
                return;
            }
            target = player.transform.position;
        }
        Vector3 forward = target - source;
        // The direction is flattened to the ground plane; if almost nothing remains, the enemy's
        // own forward is used.
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.01f)
        {
            forward = transform.forward;
        }
        forward.Normalize();

        float warning = Mathf.Max(0.1f, Plugin.KaleidoscopeWarningSeconds.Value);
        // The sweep is centered on the target projected to the ground, not on the enemy.
        Vector3 center = FusionShared.ProjectToGround(target);
        if (SemiFunc.IsMultiplayer() && _pv != null)
        {
            _pv.RPC(nameof(KaleidoscopePrismRPC), Photon.Pun.RpcTarget.All, center, forward, warning);
        }
        else
        {
            KaleidoscopePrismRPC(center, forward, warning);
        }
    }

    private Vector3 ReadImpactPoint()
    {
        try
        {
            object? value = _hitPositionField?.GetValue(_beamer);
            if (value is Vector3 position)
            {
                return position;
            }
        }
        catch
        {
            // Field changes should not prevent the fusion beam from firing.
        }
        // With no field, a non-Vector3 value, or a read error, this transform's position is
        // returned.
        return transform.position;
    }

    [Photon.Pun.PunRPC]
    private void KaleidoscopePrismRPC(Vector3 center, Vector3 forward, float warning, Photon.Pun.PhotonMessageInfo info = default)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }
        // Destroyed sweeps are removed first; a third concurrent volley is simply dropped on that
        // client.
        _prisms.RemoveAll(prism => prism == null);
        if (_prisms.Count >= 2)
        {
            return;
        }

        GameObject go = new("LorratoKaleidoscopePrism");
        KaleidoscopePrismSweep prism = go.AddComponent<KaleidoscopePrismSweep>();
        // Every parameter is floored here, so bad config values cannot produce a zero-length or
        // zero-size sweep.
        prism.Initialize(
            center,
            forward,
            Mathf.Max(0.1f, warning),
            Mathf.Max(1f, Plugin.KaleidoscopeSweepSeconds.Value),
            Mathf.Max(1f, Plugin.KaleidoscopeSweepRadius.Value),
            Mathf.Max(0.1f, Plugin.KaleidoscopeBladeHalfWidth.Value),
            Mathf.Max(0, Plugin.KaleidoscopeBladeDamage.Value),
            _enemy);
        _prisms.Add(prism);
    }

    private void EnsureHealth()
    {
        if (_hpDone || _health == null)
        {
            return;
        }
        _hpDone = true;
        FusionShared.SetHealthCurrent(_health, _health.health);
    }

    private void OnDisable()
    {
        // Destroys only this client's sweeps and resets the timer, so re-enabling while in
        // AimTrain fires at once.
        foreach (KaleidoscopePrismSweep prism in _prisms)
        {
            if (prism != null)
            {
                Destroy(prism.gameObject);
            }
        }
        _prisms.Clear();
        _volleyTimer = 0f;
    }
}
