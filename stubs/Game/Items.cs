// Stand-in for the game's items (grenade, toggle, battery, equippable, laser gun); the game is absent here.
using System.Runtime.CompilerServices;
using UnityEngine;

// Switches an item on or off (pulling a grenade's pin).
public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public int playerTogglePhotonID = -1;

    public void ToggleItem(bool toggle, int player = -1)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
    }
}

// Counts down tickTime once toggled on, then explodes.
public class ItemGrenade : MonoBehaviour
{
    public float tickTime = 3f;
    public bool isSpawnedGrenade;
    public bool isActive;
    public int explosionPlayerDamage = 100;
    public int explosionEnemyDamage = 150;
    public float explosionSize = 1.5f;
    public ItemToggle itemToggle;
    public ParticleScriptExplosion particleScriptExplosion;
    private float _timer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        itemToggle = GetComponent<ItemToggle>();
        particleScriptExplosion = GetComponent<ParticleScriptExplosion>();
    }

    private void Update()
    {
        if (!isActive)
        {
            if (itemToggle == null || !itemToggle.toggleState) return;
            isActive = true;
            _timer = 0f;
        }
        _timer += Time.deltaTime;
        if (_timer >= tickTime) Explode();
    }

    public void Explode()
    {
        if (particleScriptExplosion != null)
            particleScriptExplosion.Spawn(transform.position, explosionSize, explosionPlayerDamage, explosionEnemyDamage, 1f, false, false, 1f);
        isActive = false;
        if (itemToggle != null) itemToggle.toggleState = false;
        Destroy(gameObject);
    }
}

public class ItemEquippable : MonoBehaviour
{
    public PlayerAvatar ownerPlayer;

    public bool IsEquipped() => ownerPlayer != null;
    public PlayerAvatar GetOwnerPlayerAvatar() => ownerPlayer;

    // An equipped item is carried with its owner.
    private void Update()
    {
        if (ownerPlayer == null) return;
        GetComponent<PhysGrabObject>()?.OverrideKinematic(0.1f);
        transform.position = ownerPlayer.transform.position + Vector3.up;
    }
}

public class ItemBattery : MonoBehaviour
{
    // 0..100.
    public float batteryLife = 100f;

    // Called every frame with a rate in percentage points per second.
    public void Drain(float amount) { batteryLife = Mathf.Max(0f, batteryLife - amount * Time.deltaTime); }
}

public class ItemGun : MonoBehaviour
{
    public float gunRange = 50f;
}

public class ItemGunLaser : MonoBehaviour
{
    public SemiLaser semiLaser;
}

// A beam: while LaserActive is called each frame its hurt colliders cover start..end.
public class SemiLaser : MonoBehaviour
{
    public float width = 0.3f;
    public bool isActive;
    public Vector3 startPosition;
    public Vector3 endPosition;
    public bool isHitting;
    public GameObject hurtColliderObject;
    private int _activeFrame = -1;

    private void Awake()
    {
        if (hurtColliderObject == null)
        {
            HurtCollider hurt = GetComponentInChildren<HurtCollider>(true);
            if (hurt != null) hurtColliderObject = hurt.gameObject;
        }
    }

    public void LaserActive(Vector3 _startPosition, Vector3 _endPosition, bool _isHitting)
    {
        isActive = true;
        startPosition = _startPosition;
        endPosition = _endPosition;
        isHitting = _isHitting;
        _activeFrame = Time.frameCount;
        if (hurtColliderObject == null) return;
        Vector3 direction = _endPosition - _startPosition;
        Transform hurt = hurtColliderObject.transform;
        hurt.SetParent(transform, false);
        hurt.position = (_startPosition + _endPosition) * 0.5f;
        if (direction.sqrMagnitude > 0.0001f) hurt.rotation = Quaternion.LookRotation(direction.normalized);
        hurt.localScale = new Vector3(width, width, Mathf.Max(0.01f, direction.magnitude));
        if (!hurtColliderObject.activeSelf) hurtColliderObject.SetActive(true);
    }

    private void LateUpdate()
    {
        if (!isActive || Time.frameCount - _activeFrame <= 1) return;
        isActive = false;
        if (hurtColliderObject != null) hurtColliderObject.SetActive(false);
    }
}
