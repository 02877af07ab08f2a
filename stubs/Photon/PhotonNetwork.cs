// Stand-in for Photon PUN (Photon.Pun): PhotonNetwork with one room that the host opens as master or as a guest, RpcTarget, PunRPC, PhotonMessageInfo.
using System;
using Photon.Realtime;

namespace Photon.Pun
{
    public enum RpcTarget { All = 0, Others = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender) { Sender = sender; }

        public Player Sender { get; }
    }

    public static class PhotonNetwork
    {
        private static readonly Player OfflinePlayer = new Player(1);
        private static Player _master;

        // Offline (no room) until the host opens one.
        public static Player LocalPlayer { get; private set; } = OfflinePlayer;
        public static Player MasterClient => InRoom ? _master : null;
        public static bool IsMasterClient => InRoom && LocalPlayer == _master;
        public static bool InRoom => CurrentRoom != null;
        public static Room CurrentRoom { get; private set; }
        public static Player[] PlayerList { get; private set; } = new Player[0];
        public static double Time => UnityEngine.Time.realtimeSinceStartup;

        // Host call: join a new room of two actors. As master the local actor is 1 and the remote
        // guest 2; as a guest the local actor is 2 and the remote master is 1.
        public static void HostOpenRoom(bool asMaster)
        {
            Player first = new Player(1), second = new Player(2);
            _master = first;
            LocalPlayer = asMaster ? first : second;
            PlayerList = new[] { first, second };
            CurrentRoom = new Room();
        }

        // Host call: leave the room and be offline again.
        public static void HostLeaveRoom()
        {
            CurrentRoom?.CustomProperties.Clear();
            CurrentRoom = null;
            _master = null;
            LocalPlayer = OfflinePlayer;
            PlayerList = new Player[0];
        }
    }
}
