// Stand-in for the game's Upscream animation (EnemyUpscreamAnim), written from the plug-in's calls only.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyUpscreamAnim : MonoBehaviour
{
    public EnemyUpscream controller;
    public Sound sfxAttackLocal = new Sound();
    public float impulseRange = 3f;

    private void Awake() { controller = GetComponentInParent<EnemyUpscream>(); }

    /// <summary>The scream's push: players within range are thrown back and up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttackImpulse()
    {
        sfxAttackLocal.Play(transform.position, 1f, 1f, 1f, 1f);
        foreach (PlayerAvatar player in GameEnemyParts.PlayersInRange(transform.position, impulseRange))
        {
            Vector3 away = player.transform.position - transform.position;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = transform.forward;
            player.ForceImpulse(away.normalized * 10f + Vector3.up * 5f);
        }
    }
}
