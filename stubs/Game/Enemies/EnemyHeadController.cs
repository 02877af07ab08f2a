// Stand-in for the game's Headman enemy (EnemyHeadController), written from the plug-in's calls only.
// Its chase is the Enemy's own CurrentState (EnemyState.Chase), which the host sets.
using UnityEngine;

public class EnemyHeadController : MonoBehaviour
{
    public Enemy enemy;
    public EnemyHeadAnimationSystem AnimationSystem;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        if (AnimationSystem == null) AnimationSystem = GetComponentInChildren<EnemyHeadAnimationSystem>(true);
    }
}

/// <summary>The Headman's animation sounds.</summary>
public class EnemyHeadAnimationSystem : MonoBehaviour
{
    public Sound TeethChatter = new Sound();
}
