// Stand-in for the game's Reaper enemy (EnemyRunner), written from the plug-in's calls only.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyRunner : MonoBehaviour
{
    public enum State { Spawn, Detecting, AttackPlayer, AttackPlayerOver, Despawn }

    public State currentState;
    public Enemy enemy;
    public HurtCollider hurtCollider;
    public EnemyRunnerAnim animator;
    public Transform feetTransform;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        if (animator == null) animator = GetComponentInChildren<EnemyRunnerAnim>(true);
        if (feetTransform == null) feetTransform = GameEnemyParts.Part(transform, "Feet");
        if (hurtCollider == null) hurtCollider = GameEnemyParts.Part(transform, "Hurt Collider")?.GetComponent<HurtCollider>();
    }

    /// <summary>The Reaper's attack hurts while it is in AttackPlayer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        GameEnemyParts.SetHurtColliderActive(hurtCollider.gameObject, currentState == State.AttackPlayer || currentState == State.AttackPlayerOver);
    }

    private void UpdateState(State _state) { currentState = _state; }
}

/// <summary>The Reaper's animation sounds.</summary>
public class EnemyRunnerAnim : MonoBehaviour
{
    public Sound sfxAttackGrunt = new Sound();
}
