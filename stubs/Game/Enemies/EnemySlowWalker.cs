// Stand-in for the game's Trudge enemy (EnemySlowWalker), written from the plug-in's calls only.
using UnityEngine;

public class EnemySlowWalker : MonoBehaviour
{
    public enum State { Spawn, Blast }

    public State currentState;
    public Enemy enemy;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }
}
