// Stand-in for the game's Robe enemy (EnemyRobe), written from the plug-in's calls only.
using UnityEngine;

public class EnemyRobe : MonoBehaviour
{
    public enum State { Spawn, Roam, TargetPlayer, LookUnder, Attack }

    public State currentState;
    public Enemy enemy;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }
}
