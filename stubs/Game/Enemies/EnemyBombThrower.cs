// Stand-in for the game's Cleanup Crew enemy (EnemyBombThrower), written from the plug-in's calls only.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyBombThrower : MonoBehaviour
{
    public enum State { Spawn, Throw }

    public State currentState;
    public Enemy enemy;
    /// <summary>The head that the crew throws; it is a child of the body until it is thrown.</summary>
    public EnemyBombThrowerHead head;
    private State _lastState;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        if (head == null) head = GetComponentInChildren<EnemyBombThrowerHead>(true);
    }

    private void Update()
    {
        // Entering Throw throws the head at the nearest player.
        if (currentState == State.Throw && _lastState != State.Throw) Throw();
        _lastState = currentState;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Throw()
    {
        if (head == null || head.thrown) return;
        PlayerAvatar target = GameEnemyParts.NearestPlayer(transform.position, 30f);
        Vector3 direction = target != null ? target.transform.position - head.transform.position : transform.forward;
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.01f) direction = transform.forward * 5f;
        // A lob of about 0.9 s that lands at the target's feet.
        head.Throw(direction / 0.9f + Vector3.up * 3f);
    }
}
