// Stand-in for the game's Tick enemy (EnemyTick), written from the plug-in's calls only.
using UnityEngine;

public class EnemyTick : MonoBehaviour
{
    public enum State { Spawn, Idle, Suck, Transform, Despawn }

    public State currentState;
    public Enemy enemy;
    public int suckDamage = 5;
    public float suckInterval = 1f;
    private PlayerAvatar playerTarget;
    /// <summary>All the health this Tick has sucked from players.</summary>
    private int stolenHealth;
    private float _suckTimer;
    private int _feeding;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    /// <summary>In Suck the Tick feeds on the nearest player within 2 m, a bite every second (the master decides); the feeding counts as stolen when it stops sucking.</summary>
    private void Update()
    {
        if (currentState != State.Suck || !SemiFunc.IsMasterClientOrSingleplayer()) { stolenHealth += _feeding; _feeding = 0; _suckTimer = 0f; return; }
        if (!GameEnemyParts.Alive(playerTarget)) playerTarget = GameEnemyParts.NearestPlayer(transform.position, 2f);
        if (playerTarget == null) return;
        _suckTimer -= Time.deltaTime;
        if (_suckTimer > 0f) return;
        _suckTimer = suckInterval;
        GameEnemyParts.HurtPlayer(playerTarget, suckDamage, enemy);
        _feeding += suckDamage;
    }
}
