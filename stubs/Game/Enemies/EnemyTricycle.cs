// Stand-in for the game's Bella enemy (EnemyTricycle), written from the plug-in's calls only.
using UnityEngine;

public class EnemyTricycle : MonoBehaviour
{
    public enum State { Spawn, Idle, Turning, Attack, Sleeping }

    public State currentState;
    public Enemy enemy;
    private float bellRingDelay = 0.9f;
    private float attackCooldown = 2f;
    private float lastSeenPlayerTimer;
    private GameObject _hurtCollider;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        _hurtCollider = GameEnemyParts.Part(transform, "Hurt Collider")?.gameObject;
    }

    /// <summary>Bella's ram hurts while it is in Attack.</summary>
    private void Update()
    {
        GameEnemyParts.SetHurtColliderActive(_hurtCollider, currentState == State.Attack);
    }
}
