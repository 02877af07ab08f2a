// Stand-in for the game's Gnome enemy (EnemyGnome), written from the plug-in's calls only.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyGnome : MonoBehaviour
{
    public enum State { Spawn, Idle, MoveBack, Attack }

    public State currentState;
    public Enemy enemy;
    public Sound soundImpactHeavy = new Sound();
    private Vector3 moveBackPosition;
    private PhysGrabObject _body;
    private GameObject _hurtCollider;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        // Each gnome joins the director as it is made, so a group of four sits in a row in its list.
        EnemyGnomeDirector.Join(this);
    }

    private void Start()
    {
        _body = GetComponent<PhysGrabObject>();
        _hurtCollider = GameEnemyParts.Part(transform, "Hurt Collider")?.gameObject;
    }

    /// <summary>The gnome's hit hurts while it is in Attack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        GameEnemyParts.SetHurtColliderActive(_hurtCollider, currentState == State.Attack);
    }

    /// <summary>In MoveBack the gnome walks to moveBackPosition.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (currentState != State.MoveBack || _body == null || _body.rb == null) return;
        Vector3 step = Vector3.MoveTowards(_body.rb.position, moveBackPosition, 2f * Time.fixedDeltaTime);
        _body.rb.MovePosition(step);
    }

    public void UpdateState(State _state) { currentState = _state; }
}
