/*
 * Adds a blood-sharing ability to the enemy that carries an EnemyTick. On the master client or in
 * singleplayer, it watches the reflected "stolenHealth" counter each frame. When that counter
 * rises, the gain is spent healing and shielding other living spawned enemies within a radius, and
 * a pulse ring is sent to every client. The player read from the reflected "playerTarget" field is
 * then queued as a pending debtor. On a later frame, if the enemy is neither stunned nor in the
 * Transform state, a BloodDebt marker is created for that player on all clients. A stun cancels
 * every debt.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

public class BloodBankFusion : MonoBehaviour
{
    /// <summary>
    /// Tints the mutation glow and the pulse ring shown when at least one ally was supported.
    /// </summary>
    internal static readonly Color AuraColor = new(0.15f, 1f, 0.35f);
    /// <summary>
    /// The reflection lookups are static and filled on the first Awake, so every instance shares
    /// one lookup per field.
    /// </summary>
    private static FieldInfo? _stolenHealthField;
    private static FieldInfo? _bloodTargetField;

    /// <summary>
    /// Markers this component created and owns; ClearBloodDebts destroys their GameObjects.
    /// </summary>
    private readonly List<BloodDebt> _debts = [];
    private EnemyTick? _tick;
    private Enemy? _enemy;
    private EnemyHealth? _health;
    private Photon.Pun.PhotonView? _pv;
    private bool _hpDone;
    private float _glowTimer;
    /// <summary>
    /// Baseline for the stolen-health counter; only the rise above it since the last frame is
    /// shared.
    /// </summary>
    private int _lastStolenHealth;
    /// <summary>
    /// A player waiting for a frame when the enemy is not stunned and not in the Transform state,
    /// at which point the debt is created.
    /// </summary>
    private PlayerAvatar? _pendingDebtor;

    private void Awake()
    {
        _tick = GetComponent<EnemyTick>();
        _enemy = _tick != null ? _tick.enemy : GetComponent<Enemy>();
        _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
        _pv = GetComponent<Photon.Pun.PhotonView>();
        _stolenHealthField ??= typeof(EnemyTick).GetField("stolenHealth", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        _bloodTargetField ??= typeof(EnemyTick).GetField("playerTarget", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        // Seeds the baseline so a value already in the counter at spawn does not trigger a pulse
        // on the first frame.
        _lastStolenHealth = ReadStolenHealth();
        if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
        {
            // Scales health only on the authority; for example 200 with a multiplier of 1.5 gives
            // 300, and Max keeps at least 1 when the product rounds to 0.
            _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier()));
        }
        FusionShared.ApplyMutationGlow(transform, AuraColor);
    }

    private void Update()
    {
        // The timer starts at zero, so the glow is reapplied on the first frame and then every two
        // seconds on every client, before the authority check.
        _glowTimer -= Time.deltaTime;
        if (_glowTimer <= 0f)
        {
            _glowTimer = 2.0f;
            FusionShared.ApplyMutationGlow(transform, AuraColor);
        }
        if (!SemiFunc.IsMasterClientOrSingleplayer() || _tick == null)
        {
            return;
        }
        // Runs once, after Awake has scaled the maximum, so current health starts full at the new
        // value.
        EnsureHealth();

        // A stun drops the queued debtor and cancels all existing debts on every client.
        bool paused = _enemy != null && _enemy.IsStunned();
        if (paused)
        {
            _pendingDebtor = null;
            if (_debts.Count > 0)
            {
                if (SemiFunc.IsMultiplayer() && _pv != null)
                {
                    _pv.RPC(nameof(CancelBloodDebtRPC), Photon.Pun.RpcTarget.All);
                }
                else
                {
                    CancelBloodDebtRPC();
                }
            }
        }
        else if (_pendingDebtor != null && _tick.currentState != EnemyTick.State.Transform)
        {
            // The debtor is consumed here even if it turns out disabled, so one theft queues at
            // most one debt attempt.
            PlayerAvatar debtor = _pendingDebtor;
            _pendingDebtor = null;
            if (!FusionShared.IsPlayerDisabled(debtor))
            {
                // The RPC carries the player's ViewID; if the player has no view, the debt is only
                // created locally.
                if (SemiFunc.IsMultiplayer() && _pv != null && debtor.photonView != null)
                {
                    _pv.RPC(nameof(BloodDebtRPC), Photon.Pun.RpcTarget.All, debtor.photonView.ViewID);
                }
                else
                {
                    CreateBloodDebt(debtor);
                }
            }
        }

        int stolenNow = ReadStolenHealth();
        // A drop in the counter is treated as a reset: the baseline is rebased and nothing is
        // shared that frame.
        if (stolenNow < _lastStolenHealth)
        {
            _lastStolenHealth = stolenNow;
            return;
        }
        // For example, a baseline of 10 and a current value of 25 shares 15.
        int newHealthTaken = stolenNow - _lastStolenHealth;
        if (newHealthTaken <= 0)
        {
            return;
        }
        _lastStolenHealth = stolenNow;
        ShareHealth(newHealthTaken);
        // The target is only queued while the enemy is not stunned.
        if (_enemy == null || !_enemy.IsStunned())
        {
            _pendingDebtor = _bloodTargetField?.GetValue(_tick) as PlayerAvatar;
        }
    }

    [Photon.Pun.PunRPC]
    private void BloodDebtRPC(int viewId, Photon.Pun.PhotonMessageInfo info = default)
    {
        // In multiplayer, the call is ignored unless it came from the master client.
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }
        // If the view no longer exists, view is null and no debt is created.
        Photon.Pun.PhotonView? view = Photon.Pun.PhotonView.Find(viewId);
        PlayerAvatar? player = view?.GetComponent<PlayerAvatar>();
        if (player != null)
        {
            CreateBloodDebt(player);
        }
    }

    private void CreateBloodDebt(PlayerAvatar player)
    {
        // Destroyed markers are removed first, so a player whose earlier debt has ended can
        // receive a new one.
        _debts.RemoveAll(debt => debt == null);
        foreach (BloodDebt debt in _debts)
        {
            // Each player holds at most one live debt from this enemy.
            if (debt.Target == player)
            {
                return;
            }
        }
        GameObject go = new("LorratoBloodDebt");
        BloodDebt marker = go.AddComponent<BloodDebt>();
        // The duration is floored at 1 second and the damage at 0.
        marker.Initialize(player, _enemy, _health, Mathf.Max(1f, Plugin.BloodBankDebtSeconds.Value), Mathf.Max(0, Plugin.BloodBankDebtDamage.Value));
        _debts.Add(marker);
    }

    [Photon.Pun.PunRPC]
    private void CancelBloodDebtRPC(Photon.Pun.PhotonMessageInfo info = default)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }
        ClearBloodDebts();
    }

    private void ClearBloodDebts()
    {
        foreach (BloodDebt debt in _debts)
        {
            if (debt != null)
            {
                Destroy(debt.gameObject);
            }
        }
        _debts.Clear();
    }

    private void OnDisable()
    {
        // Clears only this client's markers, without an RPC, and forgets any queued debtor.
        _pendingDebtor = null;
        ClearBloodDebts();
    }

    private int ReadStolenHealth()
    {
        try
        {
            // A null field or tick yields 0, and a failed unboxing is caught and also yields 0.
            return (int)(_stolenHealthField?.GetValue(_tick) ?? 0);
        }
        catch
        {
            return 0;
        }
    }

    private void ShareHealth(int stolen)
    {
        // For example, 12 stolen with a heal multiplier of 1.5 gives 18, then clamps to a
        // per-pulse cap of 10; each ally in range may receive up to this amount, rather than it
        // being split among them.
        int totalHeal = Mathf.Clamp(Mathf.CeilToInt(stolen * Mathf.Max(0f, Plugin.BloodBankHealMultiplier.Value)), 0, Mathf.Max(0, Plugin.BloodBankMaxHealPerPulse.Value));
        // The radius is floored at 0.5 units.
        float radius = Mathf.Max(0.5f, Plugin.BloodBankHealRadius.Value);
        int supported = 0;
        EnemyDirector? director = EnemyDirector.instance;
        if (director != null && director.enemiesSpawned != null)
        {
            foreach (EnemyParent enemyParent in director.enemiesSpawned)
            {
                if (enemyParent == null)
                {
                    continue;
                }
                EnemyHealth? allied = enemyParent.GetComponentInChildren<EnemyHealth>(true);
                // Skips this enemy's own health and any ally whose EnemyHealth transform is
                // farther than the radius from this transform.
                if (allied == null || allied == _health || Vector3.Distance(transform.position, allied.transform.position) > radius)
                {
                    continue;
                }
                int current = FusionShared.GetHealthCurrent(allied);
                // Dead allies get neither shield nor heal and are not counted.
                if (current <= 0)
                {
                    continue;
                }
                supported++;
                FusionShared.ApplyDamageResistanceAtLeast(allied, Plugin.BloodBankDamageResistance.Value, Plugin.BloodBankShieldSeconds.Value);
                // allied.health serves as the maximum here; at a maximum of 100 and a current of
                // 70, 30 is missing and the heal is min(10, 30) = 10.
                int missing = Mathf.Max(0, allied.health - current);
                if (totalHeal > 0 && missing > 0)
                {
                    allied.Heal(Mathf.Min(totalHeal, missing));
                }
            }
        }
        // The pulse is broadcast even when no ally was supported; it is then drawn in the dimmer
        // color.
        if (SemiFunc.IsMultiplayer() && _pv != null)
        {
            _pv.RPC(nameof(BloodBankPulseRPC), Photon.Pun.RpcTarget.All, radius, supported);
        }
        else
        {
            BloodBankPulseRPC(radius, supported);
        }
    }

    [Photon.Pun.PunRPC]
    private void BloodBankPulseRPC(float radius, int supportedEnemies, Photon.Pun.PhotonMessageInfo info = default)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }
        // A dim green ring means nothing in range was supported.
        Color color = supportedEnemies > 0 ? AuraColor : new Color(0.3f, 0.55f, 0.35f);
        FusionShared.SpawnWarningRing(FusionShared.ProjectToGround(transform.position), color, 0.15f, Mathf.Max(0.5f, radius), 0.55f);
    }

    private void EnsureHealth()
    {
        if (_hpDone || _health == null)
        {
            return;
        }
        _hpDone = true;
        // Sets current health to the maximum that Awake scaled.
        FusionShared.SetHealthCurrent(_health, _health.health);
    }
}
