// Stand-in for the game's Banger enemy (EnemyBang), written from the plug-in's calls only.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyBang : MonoBehaviour
{
    public enum State { Spawn, Explode }

    public State currentState;
    public Enemy enemy;
    public EnemyBangAnim anim;
    public List<ParticleSystem> deathEffects = new List<ParticleSystem>();
    public float explosionSize = 1f;
    public int explosionPlayerDamage = 50;
    public int explosionEnemyDamage = 100;
    private PhotonView _photonView;
    private State _lastState;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        _photonView = GetComponent<PhotonView>();
        if (anim == null) anim = GetComponentInChildren<EnemyBangAnim>(true);
        GetComponent<EnemyHealth>().onDeath.AddListener(OnDeath);
    }

    private void Update()
    {
        // Entering Explode blows the Banger up: the master sends the explosion and despawns it.
        if (currentState == State.Explode && _lastState != State.Explode && SemiFunc.IsMasterClientOrSingleplayer())
        {
            _photonView.RPC("ExplodeRPC", RpcTarget.All);
            GetComponentInParent<EnemyParent>().Despawn();
        }
        _lastState = currentState;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExplodeRPC(PhotonMessageInfo _info = default(PhotonMessageInfo))
    {
        foreach (ParticleSystem effect in deathEffects) effect?.Play();
        GetComponent<ParticleScriptExplosion>().Spawn(Center(), explosionSize, explosionPlayerDamage, explosionEnemyDamage, 1f, false, false, 1f);
    }

    /// <summary>A Banger that is killed bursts too.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        Vector3 position = Center();
        anim?.soundDeathSFX?.Play(position, 1f, 1f, 1f, 1f);
        anim?.soundDeathVO?.Play(position, 1f, 1f, 1f, 1f);
        if (SemiFunc.IsMasterClientOrSingleplayer()) GetComponentInParent<EnemyParent>().Despawn();
        GetComponent<ParticleScriptExplosion>().Spawn(position, explosionSize, explosionPlayerDamage, explosionEnemyDamage, 1f, false, false, 1f);
        foreach (ParticleSystem effect in deathEffects) effect?.Play();
    }

    private Vector3 Center() { return enemy != null && enemy.CenterTransform != null ? enemy.CenterTransform.position : transform.position; }
}

/// <summary>The Banger's animation sounds.</summary>
public class EnemyBangAnim : MonoBehaviour
{
    public Sound soundDeathSFX = new Sound();
    public Sound soundDeathVO = new Sound();
}
