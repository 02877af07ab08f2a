// Stand-in for Photon PUN's PhotonView (Photon.Pun): view ids, ownership, instantiation data and RPCs delivered on this client.
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private static int _lastViewId = 1000;

        public int ViewID { get; private set; }
        // Actor that owns the view; 0 is a scene/room object, which the master controls.
        public int OwnerActorNr { get; set; }
        public object[] InstantiationData { get; set; }

        public bool IsMine => !PhotonNetwork.InRoom || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber ||
            (OwnerActorNr == 0 && PhotonNetwork.IsMasterClient);

        private void Awake()
        {
            // With no live view (a fresh host world) the ids start again at 1001, so runs repeat.
            if (Views.Count == 0) _lastViewId = 1000;
            ViewID = ++_lastViewId;
            Views[ViewID] = this;
        }

        private void OnDestroy() => Views.Remove(ViewID);

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;

        // The RPC methods are looked up on every call here, so there is no cache to refresh.
        public void RefreshRpcMonoBehaviourCache() { }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others)
            {
                Console.WriteLine("[Photon] RPC " + methodName + " to Others");
                return;
            }
            HostReceiveRPC(methodName, PhotonNetwork.LocalPlayer, parameters);
        }

        // Host call: deliver an RPC on this client as if `sender` had sent it.
        public void HostReceiveRPC(string methodName, Player sender, params object[] parameters)
        {
            parameters ??= new object[0];
            bool found = false;
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                for (Type type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (method.Name != methodName || !method.IsDefined(typeof(PunRPC), false)) continue;
                        object[] args = Arguments(method.GetParameters(), parameters, new PhotonMessageInfo(sender));
                        if (args == null) continue;
                        found = true;
                        method.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, args, null);
                    }
                }
            }
            if (!found)
                throw new MissingMethodException("PhotonView " + ViewID + " (" + name + ") has no [PunRPC] method " + methodName + " that takes " + parameters.Length + " such arguments.");
        }

        // The sent values in order, plus the message info when the method's last parameter takes it; null when they do not fit.
        private static object[] Arguments(ParameterInfo[] wanted, object[] sent, PhotonMessageInfo info)
        {
            bool takesInfo = wanted.Length > 0 && wanted[wanted.Length - 1].ParameterType == typeof(PhotonMessageInfo);
            if (wanted.Length - (takesInfo ? 1 : 0) != sent.Length) return null;
            object[] args = new object[wanted.Length];
            for (int i = 0; i < sent.Length; i++)
            {
                Type type = wanted[i].ParameterType;
                if (sent[i] == null ? type.IsValueType : !type.IsInstanceOfType(sent[i])) return null;
                args[i] = sent[i];
            }
            if (takesInfo) args[wanted.Length - 1] = info;
            return args;
        }
    }
}
