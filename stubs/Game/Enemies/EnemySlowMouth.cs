// Stand-in for the game's Spewer enemy (EnemySlowMouth), written from the plug-in's calls only.
using UnityEngine;

public class EnemySlowMouth : MonoBehaviour
{
    public enum State { Spawn, Idle, Puke }

    public State currentState;
    public Enemy enemy;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }
}
