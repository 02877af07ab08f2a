// Stand-in for the game's enemy health (EnemyHealth); the game is absent here.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class EnemyHealth : MonoBehaviour
{
    // The maximum; current health is kept in healthCurrent.
    public int health = 100;
    public int healthCurrent;
    public bool dead;
    public bool deadImpulse;
    public UnityEvent onDeath = new UnityEvent();
    public Enemy enemy;
    // A dead body despawns this long after its death.
    public float despawnDelay = 0.5f;
    private float _deadTimer;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        healthCurrent = health;
    }

    private void Update()
    {
        if (dead && _deadTimer > 0f)
        {
            _deadTimer -= Time.deltaTime;
            if (_deadTimer <= 0f) GetComponentInParent<EnemyParent>()?.Despawn();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn()
    {
        healthCurrent = health;
        dead = false;
        deadImpulse = false;
        _deadTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || _damage <= 0) return;
        healthCurrent -= _damage;
        if (healthCurrent <= 0)
        {
            healthCurrent = 0;
            Death(_hurtDirection);
        }
    }

    public void Heal(int healAmount)
    {
        if (dead || healAmount <= 0) return;
        healthCurrent = Mathf.Min(health, healthCurrent + healAmount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Death(Vector3 _deathDirection)
    {
        if (dead) return;
        dead = true;
        deadImpulse = true;
        EnemyParent parent = GetComponentInParent<EnemyParent>();
        Debug.Log("[Game] " + (parent != null ? parent.enemyName : name) + " died");
        _deadTimer = despawnDelay;
        onDeath.Invoke();
    }
}
