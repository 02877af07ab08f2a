// Stand-in for the game's Elsa enemy (EnemyElsa), written from the plug-in's calls only.
using UnityEngine;

public class EnemyElsa : MonoBehaviour
{
    public enum State { Spawn, Notice, Transform, Attack }

    public State currentState;
    public Enemy enemy;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    private void UpdateState(State _state) { currentState = _state; }
}
