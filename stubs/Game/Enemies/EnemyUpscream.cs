// Stand-in for the game's Upscream enemy (EnemyUpscream), written from the plug-in's calls only.
using UnityEngine;

public class EnemyUpscream : MonoBehaviour
{
    public enum State { Spawn, Upscream }

    public State currentState;
    public Enemy enemy;
    public EnemyUpscreamAnim upscreamAnim;
    private State _lastState;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        if (upscreamAnim == null) upscreamAnim = GetComponentInChildren<EnemyUpscreamAnim>(true);
    }

    private void Update()
    {
        // Entering Upscream screams once: the animation's impulse throws the players near it.
        if (currentState == State.Upscream && _lastState != State.Upscream) upscreamAnim.AttackImpulse();
        _lastState = currentState;
    }
}
