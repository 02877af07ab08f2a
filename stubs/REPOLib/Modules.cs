// Stand-in for REPOLib (REPOLib.Modules): the registered enemies and items, enemy spawning and network prefabs.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Enemies
    {
        public static IReadOnlyList<EnemySetup> AllEnemies => GameHost.EnemySetups;

        // Instantiates every prefab of the setup at the position and spawns it with the master's
        // SpawnRPC, as the game does (on a guest, as received from the master). A despawned spawn
        // waits for a later SpawnRPC.
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = false)
        {
            var spawned = new List<EnemyParent>();
            foreach (PrefabRef prefabRef in enemySetup.spawnObjects)
            {
                GameObject go = Object.Instantiate(prefabRef.Prefab, position, rotation);
                EnemyParent parent = go.GetComponent<EnemyParent>();
                if (parent == null) continue;
                if (spawnDespawned) parent.Despawn();
                else parent.GetComponent<PhotonView>().HostReceiveRPC("SpawnRPC", PhotonNetwork.MasterClient ?? PhotonNetwork.LocalPlayer);
                spawned.Add(parent);
            }
            return spawned;
        }
    }

    public static class Items
    {
        public static IReadOnlyList<Item> AllItems => GameHost.Items;
    }

    public static class NetworkPrefabs
    {
        private static readonly Dictionary<string, PrefabRef> Registered = new Dictionary<string, PrefabRef>();

        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            var prefabRef = new PrefabRef { PrefabName = prefabId, Prefab = prefab };
            Registered[prefabId] = prefabRef;
            return prefabRef;
        }

        public static bool TryGetNetworkPrefabRef(string prefabId, out PrefabRef prefabRef) => Registered.TryGetValue(prefabId, out prefabRef);

        // Instantiates the prefab; its views keep the data as their InstantiationData.
        public static GameObject SpawnNetworkPrefab(PrefabRef prefabRef, Vector3 position, Quaternion rotation, byte group = 0, params object[] data)
        {
            GameObject go = Object.Instantiate(prefabRef.Prefab, position, rotation);
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true)) view.InstantiationData = data;
            return go;
        }
    }
}
