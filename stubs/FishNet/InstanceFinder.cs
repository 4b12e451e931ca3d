// Stand-in for FishNet's InstanceFinder, NetworkManager, ServerManager, ClientManager and PrefabObjects (no network here): a lone host.
using System;
using System.Collections.Generic;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Managing.Client;
using Il2CppFishNet.Managing.Object;
using Il2CppFishNet.Managing.Server;
using Il2CppFishNet.Object;
using UnityEngine;

namespace Il2CppFishNet
{
    /// The session's managers. One process is one machine, and that machine hosts: server and client at once.
    public static class InstanceFinder
    {
        static NetworkManager _manager;

        /// Built on first use and kept across scene loads, as the game's network manager is; a fresh engine gets a fresh one.
        public static NetworkManager NetworkManager
        {
            get
            {
                if (_manager == null)
                {
                    var go = new GameObject("NetworkManager");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _manager = go.AddComponent<NetworkManager>();
                    // The client first: the server lists the host's own client when it wakes.
                    _manager.ClientManager = go.AddComponent<ClientManager>();
                    _manager.ServerManager = go.AddComponent<ServerManager>();
                    _manager.SpawnablePrefabs = ScriptableObject.CreateInstance<PrefabObjects>();
                }
                return _manager;
            }
        }

        public static ServerManager ServerManager => NetworkManager.ServerManager;
        public static ClientManager ClientManager => NetworkManager.ClientManager;
        public static bool IsServer => ServerManager.Started;
    }
}

namespace Il2CppFishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        public ServerManager ServerManager { get; internal set; }
        public ClientManager ClientManager { get; internal set; }
        public PrefabObjects SpawnablePrefabs { get; set; }
    }
}

namespace Il2CppFishNet.Managing.Client
{
    public class ClientManager : MonoBehaviour
    {
        /// The host's own client, id 0.
        public NetworkConnection Connection { get; } = new NetworkConnection(0, true);
    }
}

namespace Il2CppFishNet.Managing.Server
{
    public class ServerManager : MonoBehaviour
    {
        int _nextClientId = 1;

        /// Connected clients by id; the host's own client is always one of them.
        public Dictionary<int, NetworkConnection> Clients { get; } = new();

        public bool Started { get; private set; } = true;

        void Awake()
        {
            var own = GetComponent<ClientManager>();
            NetworkConnection local = own != null ? own.Connection : null;
            if (local != null && !Clients.ContainsKey(local.ClientId)) Clients[local.ClientId] = local;
        }


        /// Host side (not FishNet API): another machine joins; its connection owns the objects spawned for it.
        public NetworkConnection HostAddClient()
        {
            var c = new NetworkConnection(_nextClientId++, false);
            Clients[c.ClientId] = c;
            return c;
        }

        /// Spawns a root object for every machine: it gets its ObjectId and its owner (null: the server owns it).
        /// The scene argument stands for the scene the object is moved to; the stand-in engine has one scene at a time.
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null, object scene = null)
        {
            if (go == null) throw new ArgumentNullException(nameof(go));
            NetworkObject nob = go.GetComponent<NetworkObject>();
            if (nob == null) throw new ArgumentException("GameObject " + go.name + " cannot be spawned because it does not have a NetworkObject.");
            if (!Started) throw new InvalidOperationException("Cannot spawn " + go.name + " because the server is not active.");
            nob.Spawned(ownerConnection);
        }

        /// Despawns for every machine: destroyed (the mod passes no despawn type, so the default).
        public void Despawn(GameObject go, Il2CppSystem.Nullable<DespawnType> despawnType = null)
        {
            if (go == null) return;
            UnityEngine.Object.Destroy(go);
        }
    }
}

namespace Il2CppFishNet.Managing.Object
{
    /// The spawnable prefab list: a prefab's index on it is its PrefabId.
    public class PrefabObjects : ScriptableObject
    {
        readonly List<NetworkObject> _prefabs = new();

        public int GetObjectCount() => _prefabs.Count;

        public NetworkObject GetObject(bool asServer, int id) => id >= 0 && id < _prefabs.Count ? _prefabs[id] : null;

        public void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true)
        {
            if (networkObject == null) return;
            if (checkForDuplicates && _prefabs.Contains(networkObject)) return;
            _prefabs.Add(networkObject);
            if (initializeAdded) networkObject.PrefabId = (ushort)(_prefabs.Count - 1);
        }
    }
}
