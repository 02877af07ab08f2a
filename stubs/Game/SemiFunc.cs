// Stand-in for the game's SemiFunc helpers (the game is absent here); only what the plug-in calls.
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    // True when the RPC came from the master client (always true outside a room).
    public static bool MasterOnlyRPC(PhotonMessageInfo _info)
    {
        if (!PhotonNetwork.InRoom) return true;
        return _info.Sender != null && PhotonNetwork.MasterClient != null && _info.Sender.ActorNumber == PhotonNetwork.MasterClient.ActorNumber;
    }

    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levelIsLevel;

    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default");

    public static void UIFocusText(string message, Color mainColor, Color flashColor, float time = 3f)
    {
        Debug.Log("[Game] Focus text: " + message);
    }
}
