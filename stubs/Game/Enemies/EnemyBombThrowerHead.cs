// Stand-in for the game's Cleanup Crew head (EnemyBombThrowerHead), written from the plug-in's calls only.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyBombThrowerHead : MonoBehaviour
{
    public Rigidbody rb;
    public ParticleScriptExplosion explosion;
    public float fuseTime = 7f;
    public float explosionSize = 1f;
    public int explosionDamage = 50;
    public bool thrown;
    private float _fuse;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        explosion = GetComponent<ParticleScriptExplosion>();
    }

    /// <summary>Leaves the body, flies and explodes when its fuse runs out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Throw(Vector3 velocity)
    {
        thrown = true;
        _fuse = fuseTime;
        transform.SetParent(null, true);
        if (rb != null) { rb.isKinematic = false; rb.velocity = velocity; }
    }

    /// <summary>A thrown head lands on the floor (its top at y = 0) and stops there.</summary>
    private void FixedUpdate()
    {
        if (!thrown || rb == null || rb.position.y > 0.3f) return;
        rb.velocity = Vector3.zero;
        rb.position = new Vector3(rb.position.x, 0.3f, rb.position.z);
        transform.position = rb.position;
    }

    private void Update()
    {
        if (!thrown) return;
        _fuse -= Time.deltaTime;
        if (_fuse > 0f) return;
        thrown = false;
        if (explosion != null) explosion.Spawn(transform.position, explosionSize, explosionDamage, explosionDamage, 1f, false, false, 1f);
        Destroy(gameObject);
    }
}
