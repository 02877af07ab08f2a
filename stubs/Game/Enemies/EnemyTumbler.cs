// Stand-in for the game's Chef enemy (EnemyTumbler), written from the plug-in's calls only.
using UnityEngine;

public class EnemyTumbler : MonoBehaviour
{
    public enum State { Spawn, GrenadeVolley }

    public State currentState;
    public Enemy enemy;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }
}
