/*
 * Turns an EnemyValuableThrower's throws into faster, harder-hitting shots. A Harmony patch on
 * Throw reads the reflected "valuableTarget" before the method runs, then hands it to the
 * thrower's RailgunFusion, if present, afterwards. ArmProjectile, on the master client or in
 * singleplayer, ignores a repeat call for the same projectile within 0.25 seconds. It then boosts
 * impact damage, raises velocity over the next fixed updates, and shows a charge visual either
 * locally or on all clients through an RPC keyed by the projectile's ViewID. The component also
 * scales health once and reapplies its glow every two seconds.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

public class RailgunFusion : MonoBehaviour
{
    internal static readonly Color AuraColor = new(0.05f, 0.75f, 1.00f);
    /// <summary>
    /// Static so that both Awake and the static CaptureProjectile can share one lookup.
    /// </summary>
    private static FieldInfo? _valuableTargetField;

    private EnemyValuableThrower? _thrower;
    private EnemyHealth? _health;
    private Photon.Pun.PhotonView? _pv;
    /// <summary>
    /// Starts well in the past so the first throw is never taken as a repeat.
    /// </summary>
    private float _lastProjectileTime = -10f;
    private int _lastProjectileId;
    private bool _hpDone;
    private float _glowTimer;

    private void Awake()
    {
        _thrower = GetComponent<EnemyValuableThrower>();
        _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
        _pv = GetComponent<Photon.Pun.PhotonView>();
        _valuableTargetField ??= typeof(EnemyValuableThrower).GetField("valuableTarget", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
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
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            EnsureHealth();
        }
    }

    internal static PhysGrabObject? CaptureProjectile(EnemyValuableThrower thrower)
    {
        try
        {
            // This can run before any instance's Awake, so the field is looked up here as well.
            _valuableTargetField ??= typeof(EnemyValuableThrower).GetField("valuableTarget", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            // A value that is not a PhysGrabObject yields null, and the postfix then does nothing.
            return _valuableTargetField?.GetValue(thrower) as PhysGrabObject;
        }
        catch
        {
            return null;
        }
    }

    internal void ArmProjectile(PhysGrabObject? projectile)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || projectile == null || projectile.rb == null)
        {
            return;
        }
        Photon.Pun.PhotonView? view = projectile.GetComponent<Photon.Pun.PhotonView>() ?? projectile.GetComponentInParent<Photon.Pun.PhotonView>();
        int projectileId = view != null ? view.ViewID : 0;
        // The network ViewID identifies the projectile when there is one; otherwise its local
        // instance ID does.
        int key = projectileId != 0 ? projectileId : projectile.GetInstanceID();
        // For example, calls at 5.0 and 5.1 seconds with the same key arm the projectile only
        // once.
        if (key == _lastProjectileId && Time.time - _lastProjectileTime < 0.25f)
        {
            return;
        }
        _lastProjectileId = key;
        _lastProjectileTime = Time.time;

        float seconds = Mathf.Max(0.25f, Plugin.RailgunChargeSeconds.Value);
        FusionShared.BoostThrownImpact(projectile, Mathf.Max(1f, Plugin.RailgunImpactMultiplier.Value), seconds);
        StartCoroutine(BoostVelocity(projectile));
        // Without a ViewID, other clients cannot find the object, so the visual is attached
        // locally only.
        if (SemiFunc.IsMultiplayer() && _pv != null && projectileId != 0)
        {
            _pv.RPC(nameof(RailgunChargeRPC), Photon.Pun.RpcTarget.All, projectileId, seconds);
        }
        else
        {
            RailgunProjectileVisual.Attach(projectile, seconds, AuraColor);
        }
    }

    private IEnumerator BoostVelocity(PhysGrabObject projectile)
    {
        // Valuable objects often finish initializing their Rigidbody after the
        // throw method returns. A short bounded wait preserves the originator's
        // aim while ensuring the corrupted railgun really has the higher speed.
        for (int i = 0; i < 2; i++)
        {
            yield return new WaitForFixedUpdate();
            if (projectile == null || projectile.rb == null)
            {
                yield break;
            }
            Vector3 velocity = projectile.rb.velocity;
            // Below 0.5 units per second the object is treated as not yet launched, and the check
            // retries on the next fixed update, two at most.
            if (velocity.sqrMagnitude >= 0.25f)
            {
                float multiplier = Mathf.Clamp(Plugin.RailgunSpeedMultiplier.Value, 1f, 3f);
                // The multiplier is clamped to the range 1–3 and the speed capped at 40; for
                // example, 15 × 2 = 30, but 25 × 2 = 50 becomes 40.
                float boostedSpeed = Mathf.Min(40f, velocity.magnitude * multiplier);
                projectile.rb.velocity = velocity.normalized * boostedSpeed;
                yield break;
            }
        }
    }

    [Photon.Pun.PunRPC]
    private void RailgunChargeRPC(int projectileViewId, float seconds, Photon.Pun.PhotonMessageInfo info = default)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }
        try
        {
            Photon.Pun.PhotonView? view = Photon.Pun.PhotonView.Find(projectileViewId);
            if (view == null)
            {
                return;
            }
            // The PhysGrabObject may sit on the view's object, a parent, or a child.
            PhysGrabObject? projectile = view.GetComponent<PhysGrabObject>()
                ?? view.GetComponentInParent<PhysGrabObject>()
                ?? view.GetComponentInChildren<PhysGrabObject>();
            if (projectile != null)
            {
                RailgunProjectileVisual.Attach(projectile, seconds, AuraColor);
            }
        }
        catch
        {
            // A vanished projectile has already expired.
        }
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
}

[HarmonyPatch(typeof(EnemyValuableThrower), "Throw")]
internal static class EnemyValuableThrower_Throw_RailgunPatch
{
    private static void Prefix(EnemyValuableThrower __instance, ref PhysGrabObject? __state)
    {
        // The target is read before Throw runs, and __state carries it unchanged to the postfix.
        __state = RailgunFusion.CaptureProjectile(__instance);
    }

    private static void Postfix(EnemyValuableThrower __instance, PhysGrabObject? __state)
    {
        // Throwers without a RailgunFusion component are left unchanged.
        __instance.GetComponent<RailgunFusion>()?.ArmProjectile(__state);
    }
}
