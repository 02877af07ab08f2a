// Stand-in for the game's Oogly enemy (EnemyOogly), written from the plug-in's calls only.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyOogly : MonoBehaviour
{
    public enum State { Spawn, Idle, Stare, StareTell, StareAttack, StareStunned, Wrestle, UnloadItem }

    public State currentState;
    public Enemy enemy;
    /// <summary>The Oogly's floating body.</summary>
    public Rigidbody rb;
    /// <summary>Its lunge's hurt collider, on while it attacks.</summary>
    public HurtCollider hurtCollider;
    public Sound audioStartCharge = new Sound();
    public float wrestleSpeed = 2f;
    private PlayerAvatar targetPlayer;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (hurtCollider == null) hurtCollider = GameEnemyParts.Part(transform, "Hurt Collider")?.GetComponent<HurtCollider>();
    }

    private void Update() { StateMachine(); }

    private void FixedUpdate()
    {
        if (currentState == State.Wrestle) WrestlePlayerPhysics();
    }

    /// <summary>Stare and its tell lock on the nearest player within 25 m; StareAttack switches the hurt collider on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateMachine()
    {
        if ((currentState == State.Stare || currentState == State.StareTell) && !GameEnemyParts.Alive(targetPlayer))
            targetPlayer = GameEnemyParts.NearestPlayer(transform.position, 25f);
        GameEnemyParts.SetHurtColliderActive(hurtCollider.gameObject, currentState == State.StareAttack);
    }

    /// <summary>Wrestling drags its body to the target player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void WrestlePlayerPhysics()
    {
        if (rb == null || !GameEnemyParts.Alive(targetPlayer)) return;
        Vector3 to = targetPlayer.transform.position + Vector3.up * 1.2f;
        rb.MovePosition(Vector3.MoveTowards(rb.position, to, wrestleSpeed * Time.fixedDeltaTime));
    }

    public void StateSet(State _state) { currentState = _state; }
}
