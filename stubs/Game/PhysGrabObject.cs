// Stand-in for the game's physics objects (PhysGrabObject, ValuableObject); the game is absent here.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// A body that players can grab. It rests on the level floor (y = 0); thrown fast into a player it
// hurts that player.
public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool grabbed;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool spawned = true;
    public bool isGun;
    public bool isMelee;
    public float massOriginal = 1f;
    public bool isKinematicOriginal;
    public bool useGravityOriginal = true;
    public float overrideKinematicTimer;
    public float overrideZeroGravityTimer;
    public float overrideDeactivateTimer;
    public float overrideIndestructibleTimer;
    // A player hit by this object thrown takes impactHurtMultiplier times the damage while impactHurtTimer runs.
    public float impactHurtMultiplier = 1f;
    public float impactHurtTimer;
    public float impactHurtSpeed = 5f;
    public PlayerAvatar lastPlayerGrabbing;
    public float lastReleaseTime = -10f;
    private readonly Dictionary<PlayerAvatar, float> _playerHits = new Dictionary<PlayerAvatar, float>();

    private void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            massOriginal = rb.mass;
            isKinematicOriginal = rb.isKinematic;
            useGravityOriginal = rb.useGravity;
        }
    }

    public void OverrideKinematic(float time) { overrideKinematicTimer = Mathf.Max(overrideKinematicTimer, time); if (rb != null) rb.isKinematic = true; }
    public void OverrideZeroGravity(float time) { overrideZeroGravityTimer = Mathf.Max(overrideZeroGravityTimer, time); if (rb != null) rb.useGravity = false; }
    // Hides the object from play (kinematic, not grabbable) for the time.
    public void OverrideDeactivate(float time)
    {
        overrideDeactivateTimer = Mathf.Max(overrideDeactivateTimer, time);
        foreach (PhysGrabber grabber in playerGrabbing.ToArray()) grabber.ReleaseObject(-1, 0f);
        if (rb != null) rb.isKinematic = true;
    }
    public void OverrideDeactivateReset() { overrideDeactivateTimer = 0f; if (rb != null && overrideKinematicTimer <= 0f) rb.isKinematic = isKinematicOriginal; }
    public void OverrideIndestructible(float time) { overrideIndestructibleTimer = Mathf.Max(overrideIndestructibleTimer, time); }
    public void ResetIndestructible() { overrideIndestructibleTimer = 0f; }
    public void ResetMass() { if (rb != null) rb.mass = massOriginal; }
    public bool IsIndestructible() => overrideIndestructibleTimer > 0f;

    public void OverrideImpactHurt(float multiplier, float time)
    {
        impactHurtMultiplier = multiplier;
        impactHurtTimer = Mathf.Max(impactHurtTimer, time);
    }

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        if (rb != null)
        {
            rb.position = position;
            rb.rotation = rotation;
            rb.velocity = Vector3.zero;
        }
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        bool kinematic = overrideKinematicTimer > 0f || overrideDeactivateTimer > 0f;
        bool zeroGravity = overrideZeroGravityTimer > 0f;
        if (overrideKinematicTimer > 0f) overrideKinematicTimer -= dt;
        if (overrideZeroGravityTimer > 0f) overrideZeroGravityTimer -= dt;
        if (overrideDeactivateTimer > 0f) overrideDeactivateTimer -= dt;
        if (overrideIndestructibleTimer > 0f) overrideIndestructibleTimer -= dt;
        if (impactHurtTimer > 0f) { impactHurtTimer -= dt; if (impactHurtTimer <= 0f) impactHurtMultiplier = 1f; }
        if (rb == null) return;
        // An override that ran out gives the body back its own setting.
        if (kinematic && overrideKinematicTimer <= 0f && overrideDeactivateTimer <= 0f) rb.isKinematic = isKinematicOriginal;
        if (zeroGravity && overrideZeroGravityTimer <= 0f) rb.useGravity = useGravityOriginal;
        if (rb.isKinematic || grabbed) return;

        Vector3 position = rb.position;
        Vector3 velocity = rb.velocity;
        if (!GetComponentInParent<PlayerAvatar>() && !GetComponentInParent<EnemyParent>()) HurtPlayers(position, velocity);
        // The floor: objects whose bottom is below y = 0 (down to 2 m under it) are set on it.
        Collider body = GetComponent<Collider>();
        float rest = body != null ? position.y - body.bounds.min.y : 0f;
        if (position.y <= rest && position.y > rest - 2f)
        {
            if (velocity.y < -impactHurtSpeed) GetComponent<ValuableObject>()?.Impact(-velocity.y);
            position.y = rest;
            if (velocity.y < 0f) velocity.y = 0f;
            velocity.x *= 0.9f;
            velocity.z *= 0.9f;
            rb.position = position;
            transform.position = position;
            rb.velocity = velocity;
        }
    }

    // A thrown object that flies into a player hurts that player once a second.
    private void HurtPlayers(Vector3 position, Vector3 velocity)
    {
        float speed = velocity.magnitude;
        if (speed < impactHurtSpeed) return;
        foreach (PlayerAvatar player in PlayerAvatar.all)
        {
            if (player == null || player.isDisabled || !player.photonView.IsMine) continue;
            if (player == lastPlayerGrabbing && Time.time - lastReleaseTime < 0.5f) continue;
            Vector3 offset = position - player.transform.position;
            if (offset.y < -0.5f || offset.y > 2f || new Vector2(offset.x, offset.z).magnitude > 0.8f) continue;
            if (_playerHits.TryGetValue(player, out float last) && Time.time - last < 1f) continue;
            _playerHits[player] = Time.time;
            int damage = Mathf.RoundToInt(speed * 2f * impactHurtMultiplier);
            if (damage > 0 && player.playerHealth != null) player.playerHealth.Hurt(damage, name);
            GetComponent<ValuableObject>()?.Impact(speed);
        }
    }
}

// A valuable: loses part of its value when it hits hard, unless its PhysGrabObject is indestructible.
public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal = 1000f;
    public float dollarValueCurrent = 1000f;
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        dollarValueCurrent = dollarValueOriginal;
    }

    public void Impact(float speed)
    {
        if (physGrabObject != null && physGrabObject.IsIndestructible()) return;
        float loss = Mathf.Round(dollarValueOriginal * Mathf.Clamp01(speed / 50f));
        if (loss <= 0f) return;
        dollarValueCurrent = Mathf.Max(0f, dollarValueCurrent - loss);
        Debug.Log(string.Format(CultureInfo.InvariantCulture, "[Game] {0} broke for ${1:0}, worth ${2:0}", name, loss, dollarValueCurrent));
        if (dollarValueCurrent <= 0f) Destroy(gameObject);
    }
}
