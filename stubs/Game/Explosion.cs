// Stand-in for the game's explosions (ParticleScriptExplosion, ParticlePrefabExplosion); the game is absent here.
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ParticleScriptExplosion : MonoBehaviour
{
    // Makes an explosion at the position. Its HurtCollider hurts the players and enemies inside
    // size once, on the next frame, so changes made to it after Spawn returns still count.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ParticlePrefabExplosion Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti = 1f, bool onlyParticleEffect = false, bool disableSound = false, float shakeMultiplier = 1f)
    {
        Debug.Log(string.Format(CultureInfo.InvariantCulture, "[Game] Explosion at ({0:0.##}, {1:0.##}, {2:0.##}) size {3:0.##}", Shown(position.x), Shown(position.y), Shown(position.z), size));
        GameObject go = new GameObject("Explosion");
        go.transform.position = position;
        SphereCollider sphere = go.AddComponent<SphereCollider>();
        sphere.isTrigger = true;
        sphere.radius = size;
        HurtCollider hurt = go.AddComponent<HurtCollider>();
        hurt.playerDamage = onlyParticleEffect ? 0 : damage;
        hurt.enemyDamage = onlyParticleEffect ? 0 : enemyDamage;
        hurt.hitCooldown = 10f;
        hurt.sourceName = "Explosion";
        ParticlePrefabExplosion explosion = go.AddComponent<ParticlePrefabExplosion>();
        explosion.HurtCollider = hurt;
        GameDirector.instance?.CameraShake?.ShakeDistance(5f * shakeMultiplier, 3f, 8f, position, 0.5f);
        return explosion;
    }

    // Two decimals, without a minus sign on zero.
    private static float Shown(float value) => Mathf.Round(value * 100f) / 100f + 0f;
}

public class ParticlePrefabExplosion : MonoBehaviour
{
    public HurtCollider HurtCollider;
    public float lifetime = 0.1f;

    private void Update()
    {
        lifetime -= Time.deltaTime;
        if (lifetime <= 0f) Destroy(gameObject);
    }
}
