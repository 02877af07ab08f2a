// Stand-in for the game's Gambit enemy (EnemySpinny), written from the plug-in's calls only.
using UnityEngine;

public class EnemySpinny : MonoBehaviour
{
    public enum State { Spawn, Spin, Result }

    public State currentState;
    public Enemy enemy;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }
}
