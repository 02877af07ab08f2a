// Stand-in for the game's Headgrab enemy (EnemyHeadGrabber), written from the plug-in's calls only.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyHeadGrabber : MonoBehaviour
{
    public enum State { Spawn, GrabHead }

    public State currentState;
    public Enemy enemy;
    private bool headTargetActive;
    private PlayerDeathHead headTarget;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    /// <summary>In GrabHead it takes the nearest dead player's head within 3 m.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (currentState != State.GrabHead || headTargetActive) return;
        PlayerDeathHead nearest = null;
        float best = 3f;
        foreach (PlayerDeathHead head in FindObjectsOfType<PlayerDeathHead>())
        {
            float distance = Vector3.Distance(head.transform.position, transform.position);
            if (distance <= best) { best = distance; nearest = head; }
        }
        if (nearest == null) return;
        headTarget = nearest;
        headTargetActive = true;
    }

    public void DeathHeadRelease()
    {
        headTarget = null;
        headTargetActive = false;
    }
}
