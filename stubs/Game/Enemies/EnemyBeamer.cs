// Stand-in for the game's Clown enemy (EnemyBeamer), written from the plug-in's calls only.
using UnityEngine;

public class EnemyBeamer : MonoBehaviour
{
    public enum State { Spawn, AimTrain }

    public State currentState;
    public Enemy enemy;
    /// <summary>Where the laser meets the world while the Clown aims.</summary>
    private Vector3 hitPosition;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    /// <summary>In AimTrain the laser follows the nearest player within 30 m.</summary>
    private void Update()
    {
        if (currentState != State.AimTrain) return;
        PlayerAvatar target = GameEnemyParts.NearestPlayer(transform.position, 30f);
        if (target != null) hitPosition = target.transform.position;
    }
}
