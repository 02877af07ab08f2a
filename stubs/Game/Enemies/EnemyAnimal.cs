// Stand-in for the game's Animal enemy (EnemyAnimal), written from the plug-in's calls only.
using UnityEngine;

public class EnemyAnimal : MonoBehaviour
{
    public enum State { Spawn, Idle, Roam, Investigate, Notice, GoToPlayer, Attack, Stun, Leave, Despawn }

    public State currentState;
    public Enemy enemy;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }
}
