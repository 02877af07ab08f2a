// Stand-in for the game's Animal enemy (EnemyAnimal), written from the plug-in's calls only.
using UnityEngine;

public class EnemyAnimal : MonoBehaviour
{
    public enum State { Spawn, Attack }

    public State currentState;
    public Enemy enemy;

    private GameObject _hurtCollider;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        _hurtCollider = GameEnemyParts.Part(transform, "Hurt Collider")?.gameObject;
    }

    /// <summary>The Animal's bite hurts while it is in Attack.</summary>
    private void Update()
    {
        GameEnemyParts.SetHurtColliderActive(_hurtCollider, currentState == State.Attack);
    }
}
