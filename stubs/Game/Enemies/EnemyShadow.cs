// Stand-in for the game's Loom enemy (EnemyShadow), written from the plug-in's calls only.
using UnityEngine;

public class EnemyShadow : MonoBehaviour
{
    public enum State { Spawn, Attack, Grab }

    public State currentState;
    public Enemy enemy;
    /// <summary>Where its hands reach.</summary>
    public Transform handArea;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        if (handArea == null) handArea = GameEnemyParts.Part(transform, "Hand Area");
    }
}
