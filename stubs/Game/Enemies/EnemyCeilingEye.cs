// Stand-in for the game's Peeper enemy (EnemyCeilingEye), written from the plug-in's calls only.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyCeilingEye : MonoBehaviour
{
    public enum State { Spawn, Moving, LowerWait }

    public State currentState;
    public Enemy enemy;
    public Transform eyeTransform;
    public EnemyCeilingEyeBeam eyeBeamLeft;
    public EnemyCeilingEyeBeam eyeBeamRight;
    public EnemyCeilingEyeAnim eyeAnim;
    private PlayerAvatar targetPlayer;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        if (eyeTransform == null) eyeTransform = GameEnemyParts.Part(transform, "Eye");
        if (eyeAnim == null) eyeAnim = GetComponentInChildren<EnemyCeilingEyeAnim>(true);
    }

    /// <summary>The eye locks on the nearest player within 30 m (before and in LowerWait); in LowerWait it turns to it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        RotationAnimation();
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        TargetFailSafe();
        if (targetPlayer == null) targetPlayer = GameEnemyParts.NearestPlayer(transform.position, 30f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RotationAnimation()
    {
        if (eyeTransform != null && targetPlayer != null && currentState == State.LowerWait)
            eyeTransform.LookAt(targetPlayer.transform.position + Vector3.up * 1.5f);
    }

    /// <summary>Drops a target that is gone or disabled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TargetFailSafe()
    {
        if (targetPlayer != null && !GameEnemyParts.Alive(targetPlayer)) targetPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state) { currentState = _state; }
}

/// <summary>One of the Peeper's eye beams.</summary>
public class EnemyCeilingEyeBeam : MonoBehaviour
{
    public bool outro;
}

/// <summary>The Peeper's animation sounds.</summary>
public class EnemyCeilingEyeAnim : MonoBehaviour
{
    public Sound sfxLaserBuildup = new Sound();
    public Sound sfxLaserBeam = new Sound();

    public void SfxLaserBuildup() { sfxLaserBuildup.Play(transform.position, 1f, 1f, 1f, 1f); }
    public void SfxLaserBeam() { sfxLaserBeam.Play(transform.position, 1f, 1f, 1f, 1f); }
}
