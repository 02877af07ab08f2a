// Stand-in for the game's Apex Predator enemy (EnemyDuck), written from the plug-in's calls only.
using UnityEngine;

public class EnemyDuck : MonoBehaviour
{
    public enum State { Spawn, Idle, Roam, Investigate, Notice, GoToPlayer, GoToPlayerOver, GoToPlayerUnder, MoveBackToNavmesh, AttackStart, Transform, ChaseNavmesh, ChaseTowards, ChaseMoveBack, DeTransform, Stun, Leave, Despawn }

    public State currentState;
    public Enemy enemy;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    private void UpdateState(State _state) { currentState = _state; }
}
