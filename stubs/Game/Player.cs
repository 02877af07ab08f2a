// Stand-in for the game's player (PlayerAvatar, PlayerHealth, controller, tumble, death head, grabber); the game is absent here.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static readonly List<PlayerAvatar> all = new List<PlayerAvatar>();

    public string playerName = "Player";
    public bool isLocal;
    public bool isDisabled;
    public bool isCrouching;
    public bool isCrawling;
    public PhotonView photonView;
    public Transform playerTransform;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PhysGrabber physGrabber;
    public PlayerDeathHead playerDeathHead;
    public Rigidbody rb;
    public float fallDamageResetTimer;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerTransform = transform;
        rb = GetComponent<Rigidbody>();
        playerHealth = GetComponent<PlayerHealth>();
        tumble = GetComponent<PlayerTumble>();
        physGrabber = GetComponent<PhysGrabber>();
        playerDeathHead = GetComponentInChildren<PlayerDeathHead>(true);
    }

    private void OnEnable() { if (!all.Contains(this)) all.Add(this); }
    private void OnDestroy() { all.Remove(this); }

    // Pushes the player.
    public void ForceImpulse(Vector3 force)
    {
        if (rb != null) rb.velocity += force;
    }

    public void FallDamageResetSet(float time) { fallDamageResetTimer = Mathf.Max(fallDamageResetTimer, time); }

    private void FixedUpdate()
    {
        if (fallDamageResetTimer > 0f) fallDamageResetTimer -= Time.fixedDeltaTime;
        if (rb == null || rb.isKinematic) return;
        // Players walk on the floor: friction on the ground, gravity above it.
        Vector3 velocity = rb.velocity;
        Vector3 position = rb.position;
        if (position.y <= 0.01f && position.y > -2f)
        {
            position.y = 0f;
            if (velocity.y < 0f) velocity.y = 0f;
            velocity.x *= 0.85f;
            velocity.z *= 0.85f;
            rb.position = position;
            transform.position = position;
        }
        rb.velocity = velocity;
    }

    // Called by PlayerHealth at 0 health: the player is out of the level.
    public void PlayerDeath()
    {
        if (isDisabled) return;
        isDisabled = true;
        Debug.Log("[Game] " + playerName + " died");
        if (physGrabber != null) physGrabber.ReleaseObject(-1, 0f);
        if (playerDeathHead != null)
        {
            playerDeathHead.transform.SetParent(null);
            playerDeathHead.transform.position = transform.position + Vector3.up * 0.3f;
            playerDeathHead.gameObject.SetActive(true);
        }
        gameObject.SetActive(false);
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public PlayerAvatar playerAvatar;

    private void Awake() { playerAvatar = GetComponent<PlayerAvatar>(); }

    // The game's hit on this player; enemyIndex names the enemy (EnemyDirector.enemiesSpawned) that dealt it.
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        EnemyDirector director = EnemyDirector.instance;
        EnemyParent enemy = director != null && enemyIndex >= 0 && enemyIndex < director.enemiesSpawned.Count ? director.enemiesSpawned[enemyIndex] : null;
        Hurt(damage, enemy != null ? enemy.enemyName : "unknown");
    }

    // Takes the damage off, prints the hit and disables the player at 0.
    public void Hurt(int damage, string source)
    {
        if (damage <= 0 || playerAvatar == null || playerAvatar.isDisabled) return;
        health = Mathf.Max(0, health - damage);
        Debug.Log("[Game] " + playerAvatar.playerName + " took " + damage + " from " + source + ", health " + health);
        if (health <= 0) playerAvatar.PlayerDeath();
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public PlayerCollisionController CollisionController;
    public float overrideSpeedMultiplier = 1f;
    public float overrideSpeedTimer;

    private void Awake()
    {
        instance = this;
        playerAvatarScript = GetComponent<PlayerAvatar>();
        CollisionController = GetComponent<PlayerCollisionController>();
    }

    private void Update()
    {
        if (overrideSpeedTimer > 0f)
        {
            overrideSpeedTimer -= Time.deltaTime;
            if (overrideSpeedTimer <= 0f) overrideSpeedMultiplier = 1f;
        }
    }

    public void OverrideSpeed(float speedMulti, float time)
    {
        overrideSpeedMultiplier = speedMulti;
        overrideSpeedTimer = Mathf.Max(overrideSpeedTimer, time);
    }
}

public class PlayerCollisionController : MonoBehaviour
{
    public bool falling;
    public float fallDistance;

    public void ResetFalling()
    {
        falling = false;
        fallDistance = 0f;
    }
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public bool isTumbling;
    public float tumbleOverrideTimer;
    public float overrideEnemyHurtTimer;

    private void Awake()
    {
        playerAvatar = GetComponentInParent<PlayerAvatar>();
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    private void Update()
    {
        if (overrideEnemyHurtTimer > 0f) overrideEnemyHurtTimer -= Time.deltaTime;
        if (tumbleOverrideTimer > 0f)
        {
            tumbleOverrideTimer -= Time.deltaTime;
            if (tumbleOverrideTimer <= 0f) isTumbling = false;
        }
    }

    // Makes the player fall over (isTumbling) or stand up.
    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        isTumbling = _isTumbling;
    }

    public void OverrideEnemyHurt(float time) { overrideEnemyHurtTimer = Mathf.Max(overrideEnemyHurtTimer, time); }
}

// The head a player leaves when disabled.
public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
    }
}

// The player's hands: holds one PhysGrabObject in front of the player.
public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public float grabDisableTimer;
    public float holdDistance = 1.2f;

    private void Awake() { playerAvatar = GetComponent<PlayerAvatar>(); }

    public void Grab(PhysGrabObject physGrabObject)
    {
        if (grabDisableTimer > 0f || physGrabObject == null) return;
        if (grabbed) ReleaseObject(-1, 0f);
        grabbed = true;
        grabbedPhysGrabObject = physGrabObject;
        physGrabObject.grabbed = true;
        if (!physGrabObject.playerGrabbing.Contains(this)) physGrabObject.playerGrabbing.Add(this);
    }

    // Lets go of the held object; grabbing stays off for disableTimer.
    public void ReleaseObject(int photonViewID = -1, float disableTimer = 0.1f)
    {
        grabDisableTimer = Mathf.Max(grabDisableTimer, disableTimer);
        PhysGrabObject held = grabbedPhysGrabObject;
        grabbed = false;
        grabbedPhysGrabObject = null;
        if (held == null) return;
        held.playerGrabbing.Remove(this);
        held.grabbed = held.playerGrabbing.Count > 0;
        held.lastPlayerGrabbing = playerAvatar;
        held.lastReleaseTime = Time.time;
    }

    public void OverrideGrabDisable(float time)
    {
        grabDisableTimer = Mathf.Max(grabDisableTimer, time);
        if (grabbed) ReleaseObject(-1, time);
    }

    private void FixedUpdate()
    {
        if (grabDisableTimer > 0f) grabDisableTimer -= Time.fixedDeltaTime;
        if (!grabbed) return;
        if (grabbedPhysGrabObject == null || grabbedPhysGrabObject.rb == null) { ReleaseObject(-1, 0f); return; }
        Transform view = Camera.main != null && playerAvatar != null && playerAvatar.isLocal ? Camera.main.transform : transform;
        Vector3 hold = view.position + view.forward * holdDistance;
        if (view == transform) hold += Vector3.up;
        grabbedPhysGrabObject.rb.velocity = Vector3.zero;
        grabbedPhysGrabObject.rb.position = hold;
        grabbedPhysGrabObject.transform.position = hold;
    }
}
