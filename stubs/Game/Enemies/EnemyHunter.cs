// Stand-in for the game's Huntsman enemy (EnemyHunter), written from the plug-in's calls only.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyHunter : MonoBehaviour
{
    public enum State { Spawn, Shoot }

    public State currentState;
    public Enemy enemy;
    public Transform gunTipTransform;
    /// <summary>The shot's hurt collider, moved to the hit point and switched on for a moment.</summary>
    public HurtCollider hurtCollider;
    private PhotonView _photonView;
    private State _lastState;
    private float _hurtTimer;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        _photonView = GetComponent<PhotonView>();
        if (gunTipTransform == null) gunTipTransform = GameEnemyParts.Part(transform, "Gun Tip");
        if (hurtCollider == null) hurtCollider = GameEnemyParts.Part(transform, "Shot Hurt Collider")?.GetComponent<HurtCollider>();
    }

    private void Update()
    {
        // Entering Shoot fires one shot at the nearest player (the master decides and sends).
        if (currentState == State.Shoot && _lastState != State.Shoot && SemiFunc.IsMasterClientOrSingleplayer())
        {
            PlayerAvatar target = GameEnemyParts.NearestPlayer(gunTipTransform.position, 50f);
            Vector3 aim = target != null ? target.transform.position + Vector3.up * 1f : gunTipTransform.position + gunTipTransform.forward * 50f;
            Vector3 hit = aim;
            Vector3 shot = aim - gunTipTransform.position;
            if (Physics.Raycast(gunTipTransform.position, shot.normalized, out RaycastHit wall, shot.magnitude, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)) hit = wall.point;
            _photonView.RPC("ShootRPC", RpcTarget.All, hit);
        }
        _lastState = currentState;
        if (_hurtTimer > 0f)
        {
            _hurtTimer -= Time.deltaTime;
            if (_hurtTimer <= 0f) hurtCollider.gameObject.SetActive(false);
        }
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootRPC(Vector3 _hitPosition, PhotonMessageInfo _info = default(PhotonMessageInfo))
    {
        gunTipTransform.LookAt(_hitPosition);
        hurtCollider.transform.position = _hitPosition;
        hurtCollider.gameObject.SetActive(true);
        _hurtTimer = 0.2f;
    }
}
