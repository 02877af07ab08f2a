// Stand-in for the game's Rugrat enemy (EnemyValuableThrower), written from the plug-in's calls only.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyValuableThrower : MonoBehaviour
{
    public enum State { Spawn, PickUpTarget, Throw }

    public State currentState;
    public Enemy enemy;
    public float throwSpeed = 12f;
    private PhysGrabObject valuableTarget;
    private State _lastState;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    private void Update()
    {
        bool entered = currentState != _lastState;
        _lastState = currentState;
        if (!entered || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        // Entering PickUpTarget picks the nearest valuable within 10 m; entering Throw throws it
        // (picking one first when it holds none).
        if ((currentState == State.PickUpTarget || currentState == State.Throw) && valuableTarget == null)
            valuableTarget = GameEnemyParts.NearestValuable(transform.position, 10f);
        if (currentState == State.Throw && valuableTarget != null) Throw();
    }

    /// <summary>Throws the held valuable at the nearest player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Throw()
    {
        if (valuableTarget == null || valuableTarget.rb == null) return;
        PlayerAvatar target = GameEnemyParts.NearestPlayer(transform.position, 30f);
        Vector3 from = transform.position + Vector3.up * 1.2f;
        Vector3 direction = target != null ? target.transform.position + Vector3.up - from : transform.forward;
        valuableTarget.rb.position = from + direction.normalized * 0.6f;
        valuableTarget.transform.position = valuableTarget.rb.position;
        valuableTarget.rb.velocity = direction.normalized * throwSpeed;
        valuableTarget = null;
    }
}
