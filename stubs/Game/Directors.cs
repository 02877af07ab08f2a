// Stand-in for the game's run and level directors (the game is absent here); only what the plug-in calls.
using System.Collections.Generic;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;
    public bool levelIsLevel = true;

    private void Awake() { instance = this; }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    private void Awake() { instance = this; }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public CameraShake CameraShake;

    private void Awake()
    {
        instance = this;
        CameraShake = gameObject.AddComponent<CameraShake>();
    }
}

public class CameraShake : MonoBehaviour
{
    public float strength;

    // Shakes the local view by strength, fading out between distanceMin and distanceMax from position.
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time)
    {
        Camera camera = Camera.main;
        float distance = camera != null ? Vector3.Distance(camera.transform.position, position) : 0f;
        float amount = distance <= distanceMin ? strength : distance >= distanceMax ? 0f : strength * (1f - (distance - distanceMin) / (distanceMax - distanceMin));
        this.strength = Mathf.Max(this.strength, amount);
    }

    private void Update() { strength = Mathf.MoveTowards(strength, 0f, Time.deltaTime * 10f); }
}
