// Stand-in for the game's Mentalist attack (FloaterAttackLogic), written from the plug-in's calls only.
using System.Runtime.CompilerServices;
using UnityEngine;

public class FloaterAttackLogic : MonoBehaviour
{
    public EnemyFloater controller;
    public float range = 6f;
    private bool _lifted;

    private void Awake() { controller = GetComponentInParent<EnemyFloater>(); }

    private void Update() { StateMachine(); }

    /// <summary>On entering Attack, the players in range are thrown up once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateMachine()
    {
        if (controller == null || controller.currentState != EnemyFloater.State.Attack) { _lifted = false; return; }
        if (_lifted) return;
        _lifted = true;
        foreach (PlayerAvatar player in GameEnemyParts.PlayersInRange(transform.position, range))
            player.ForceImpulse(Vector3.up * 8f);
    }

    /// <summary>While in Attack, loose objects in range float up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (controller == null || controller.currentState != EnemyFloater.State.Attack) return;
        foreach (PhysGrabObject item in GameEnemyParts.ObjectsInRange(transform.position, range))
            if (item.rb != null && item.GetComponentInParent<EnemyParent>() == null) item.rb.AddForce(Vector3.up * 12f, ForceMode.Acceleration);
    }
}
