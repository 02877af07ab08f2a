// Stand-in for the game's Bowtie enemy (EnemyBowtie), written from the plug-in's calls only.
using UnityEngine;

public class EnemyBowtie : MonoBehaviour
{
    public enum State { Spawn, Idle, Yell, HornFX }

    public State currentState;
    public Enemy enemy;
    public float yellRange = 8f;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    /// <summary>While it yells (Yell, with its horn in HornFX), the Bowtie blows the players near it away.</summary>
    private void FixedUpdate()
    {
        if (currentState != State.Yell && currentState != State.HornFX) return;
        foreach (PlayerAvatar player in GameEnemyParts.PlayersInRange(transform.position, yellRange))
        {
            Vector3 away = player.transform.position - transform.position;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = transform.forward;
            player.ForceImpulse(away.normalized * 0.6f);
        }
    }
}
