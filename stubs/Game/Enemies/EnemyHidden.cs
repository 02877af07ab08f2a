// Stand-in for the game's Hidden enemy (EnemyHidden), written from the plug-in's calls only.
using UnityEngine;

public class EnemyHidden : MonoBehaviour
{
    public enum State { Spawn, PlayerPickup, PlayerMove, PlayerRelease }

    public State currentState;
    public Enemy enemy;
    public PlayerAvatar playerTarget;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    private void Update()
    {
        // In PlayerPickup the Hidden takes hold of the nearest player.
        if (currentState == State.PlayerPickup && playerTarget == null) playerTarget = GameEnemyParts.NearestPlayer(transform.position, 3f);
        if (currentState != State.PlayerPickup && currentState != State.PlayerMove) playerTarget = null;
    }
}
