// Stand-in for the game's Shadow Child enemy (EnemyThinMan), written from the plug-in's calls only.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyThinMan : MonoBehaviour
{
    public enum State { Spawn, TeleportOut }

    public State currentState;
    public Enemy enemy;
    private PhotonView _photonView;
    private State _lastState;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        _photonView = GetComponent<PhotonView>();
    }

    private void Update()
    {
        // Entering TeleportOut (the master decides): it vanishes where it stands and reappears
        // three metres behind the nearest player.
        if (currentState == State.TeleportOut && _lastState != State.TeleportOut && SemiFunc.IsMasterClientOrSingleplayer())
        {
            Vector3 departure = transform.position;
            // The effect at the spot it leaves is the one sent with intro set (the plug-in reads
            // intro as the departure).
            _photonView.RPC("TeleportEffectRPC", RpcTarget.All, departure, true);
            PlayerAvatar target = GameEnemyParts.NearestPlayer(transform.position, 100f);
            if (target != null) enemy.EnemyTeleported(target.transform.position - target.transform.forward * 3f);
        }
        _lastState = currentState;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportEffectRPC(Vector3 position, bool intro, PhotonMessageInfo _info = default(PhotonMessageInfo))
    {
        Debug.Log("[Game] Shadow Child teleport effect at " + position + (intro ? " (intro)" : ""));
    }
}
