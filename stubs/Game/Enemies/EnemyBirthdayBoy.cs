// Stand-in for the game's Birthday Boy enemy (EnemyBirthdayBoy), written from the plug-in's calls only.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyBirthdayBoy : MonoBehaviour
{
    public enum State { Spawn, PlaceBalloon }

    public State currentState;
    public Enemy enemy;
    /// <summary>Placed balloons, keyed by the position they were placed at.</summary>
    public Dictionary<Vector3, GameObject> balloons = new Dictionary<Vector3, GameObject>();
    public Sound soundDeath = new Sound();
    private State _lastState;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        GetComponent<EnemyHealth>().onDeath.AddListener(OnDeath);
    }

    private void Start()
    {
        // The balloons that came with the body count as placed ones.
        foreach (Transform child in GetComponentsInChildren<Transform>(true))
            if (child.name == "Balloon" && !balloons.ContainsValue(child.gameObject))
                balloons[child.position] = child.gameObject;
    }

    private void Update()
    {
        // Entering PlaceBalloon places one balloon where the Birthday Boy stands.
        if (currentState == State.PlaceBalloon && _lastState != State.PlaceBalloon)
        {
            GameObject balloon = GameEnemyParts.Balloon(null, transform.position + Vector3.up * 1.5f);
            balloons[balloon.transform.position] = balloon;
        }
        _lastState = currentState;
        // A player who touches a balloon pops it.
        foreach (KeyValuePair<Vector3, GameObject> pair in new List<KeyValuePair<Vector3, GameObject>>(balloons))
        {
            if (pair.Value == null) continue;
            if (GameEnemyParts.NearestPlayer(pair.Value.transform.position, 0.6f) != null) RemoveBalloon(pair.Key, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveBalloon(Vector3 _position, bool _manualRemove)
    {
        if (!balloons.TryGetValue(_position, out GameObject balloon)) return;
        balloons.Remove(_position);
        if (balloon != null) Destroy(balloon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        // The balloons stay where they were placed; the body despawns with its health.
        soundDeath.Play(transform.position, 1f, 1f, 1f, 1f);
    }
}
