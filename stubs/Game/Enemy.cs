// Stand-in for the game's enemy body (EnemyParent, Enemy, EnemyRigidbody, investigate state); the game is absent here.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum EnemyState
{
    None,
    Spawn,
    Idle,
    Roaming,
    Investigate,
    Chase,
    ChaseSlow,
    Stunned,
    Despawn
}

// Root of a spawned enemy: EnemyParent > EnableObject > Enemy.
public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public string enemyNameLocalized;
    public GameObject EnableObject;
    public Enemy Enemy;
    public PhotonView photonView;
    public bool Spawned;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        if (EnableObject == null && transform.childCount > 0) EnableObject = transform.GetChild(0).gameObject;
        if (Enemy == null) Enemy = GetComponentInChildren<Enemy>(true);
    }

    // The game's spawn call, sent by the master to everyone. It shows the body, restores its
    // health and lists it with the enemy director.
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnRPC(PhotonMessageInfo _info = default)
    {
        Spawned = true;
        if (EnableObject != null) EnableObject.SetActive(true);
        if (Enemy != null) Enemy.CurrentState = EnemyState.Spawn;
        foreach (EnemyHealth health in GetComponentsInChildren<EnemyHealth>(true)) health.OnSpawn();
        EnemyDirector director = EnemyDirector.instance;
        if (director != null && !director.enemiesSpawned.Contains(this)) director.enemiesSpawned.Add(this);
        if (director != null && Enemy != null) Enemy.EnemyIndex = director.enemiesSpawned.IndexOf(this);
    }

    // Hides the body until it is spawned again; it stays listed with the director.
    public void Despawn()
    {
        Spawned = false;
        if (Enemy != null) Enemy.CurrentState = EnemyState.Despawn;
        if (EnableObject != null) EnableObject.SetActive(false);
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyState currentState = EnemyState.Idle;
    public Transform CenterTransform;
    public EnemyParent EnemyParent;
    public EnemyHealth Health;
    public EnemyRigidbody Rigidbody;
    public PhotonView photonView;
    public float freezeTimer;
    public float stunTimer;
    // This enemy's place in EnemyDirector.enemiesSpawned (-1 before its first spawn).
    public int EnemyIndex = -1;

    public EnemyState CurrentState
    {
        get => currentState;
        set => currentState = value;
    }

    private void Awake()
    {
        EnemyParent = GetComponentInParent<EnemyParent>();
        Health = GetComponent<EnemyHealth>();
        Rigidbody = GetComponent<EnemyRigidbody>();
        photonView = GetComponent<PhotonView>();
        if (CenterTransform == null) CenterTransform = transform.Find("Center");
    }

    private void Update()
    {
        if (freezeTimer > 0f) freezeTimer -= Time.deltaTime;
        if (stunTimer > 0f)
        {
            stunTimer -= Time.deltaTime;
            if (stunTimer <= 0f && currentState == EnemyState.Stunned) currentState = EnemyState.Idle;
        }
    }

    // Holds the body in place for the time.
    public void Freeze(float time)
    {
        freezeTimer = Mathf.Max(freezeTimer, time);
        if (Rigidbody != null && Rigidbody.physGrabObject != null) Rigidbody.physGrabObject.OverrideKinematic(time);
    }

    public bool IsStunned() => stunTimer > 0f || currentState == EnemyState.Stunned;

    public void Stun(float time)
    {
        stunTimer = Mathf.Max(stunTimer, time);
        currentState = EnemyState.Stunned;
    }

    // Moves the whole body to the position.
    public void EnemyTeleported(Vector3 position)
    {
        PhysGrabObject body = Rigidbody != null ? Rigidbody.physGrabObject : null;
        if (body != null) body.Teleport(position, transform.rotation);
        else transform.position = position;
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;

    private void Awake()
    {
        enemy = GetComponentInParent<Enemy>();
        physGrabObject = GetComponent<PhysGrabObject>();
        rb = GetComponent<Rigidbody>();
    }
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public Enemy enemy;
    public Vector3 onInvestigateTriggeredPosition;

    private void Awake() { enemy = GetComponent<Enemy>(); }

    // Sends the enemy to look at the position.
    public void Set(Vector3 position, bool pathfindOnly)
    {
        onInvestigateTriggeredPosition = position;
        if (enemy != null && enemy.currentState != EnemyState.Despawn) enemy.CurrentState = EnemyState.Investigate;
    }
}
