// Stand-in for the game's Mentalist enemy (EnemyFloater), written from the plug-in's calls only.
using UnityEngine;

public class EnemyFloater : MonoBehaviour
{
    public enum State { Spawn, Attack }

    public State currentState;
    public Enemy enemy;
    public FloaterAttackLogic attackLogic;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        attackLogic = GetComponentInChildren<FloaterAttackLogic>(true);
    }
}
