// Stand-in for the game's Heart Hugger enemy (EnemyHeartHugger), written from the plug-in's calls only.
using UnityEngine;

public class EnemyHeartHugger : MonoBehaviour
{
    public enum State { Spawn, Hug }

    public State currentState;
    public Enemy enemy;
    public HurtCollider hurtCollider;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        if (hurtCollider == null) hurtCollider = GameEnemyParts.Part(transform, "Hurt Collider")?.GetComponent<HurtCollider>();
    }

    /// <summary>The hug hurts whoever is in it while the state is Hug.</summary>
    private void Update()
    {
        GameEnemyParts.SetHurtColliderActive(hurtCollider.gameObject, currentState == State.Hug);
    }
}
