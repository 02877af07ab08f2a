// Stand-in for the game's Apex Predator enemy (EnemyDuck), written from the plug-in's calls only.
using UnityEngine;

public class EnemyDuck : MonoBehaviour
{
    public enum State { Spawn, Notice, GoToPlayer, GoToPlayerOver, GoToPlayerUnder, AttackStart, Transform, ChaseNavmesh, ChaseTowards, ChaseMoveBack, DeTransform }

    public State currentState;
    public Enemy enemy;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    private void UpdateState(State _state) { currentState = _state; }
}
