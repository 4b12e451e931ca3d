// Stand-in for FishNet's NetworkObject, NetworkBehaviour and NetworkConnection (no network here): identities and ownership as plain state.
using UnityEngine;

namespace Il2CppFishNet.Connection
{
    /// One client of the session. On the lone host the host's own client is the local one.
    public class NetworkConnection : Il2CppSystem.Object
    {
        public int ClientId { get; }
        public bool IsLocalClient { get; }

        internal NetworkConnection(int clientId, bool isLocalClient) { ClientId = clientId; IsLocalClient = isLocalClient; }

        public override string ToString() => "Id [" + ClientId + "]" + (IsLocalClient ? " (local)" : "");
    }
}

namespace Il2CppFishNet.Object
{
    using Il2CppFishNet.Connection;

    public enum DespawnType : byte { Destroy = 0 }

    /// The network identity of a root object: an ObjectId every machine agrees on, a prefab id, an owner.
    public class NetworkObject : MonoBehaviour
    {
        static int _nextObjectId;
        int _objectId = -1;
        // Instantiate copies the fields of the original; the id belongs to the instance it was given to, so a copy
        // (whose _idOf still names the original) takes a fresh one, as a spawned clone does in FishNet.
        NetworkObject _idOf;

        /// Unique per object: given at spawn, or on first use for an object the scene already holds.
        public int ObjectId
        {
            get
            {
                if (!ReferenceEquals(_idOf, this)) { _objectId = _nextObjectId++; _idOf = this; }
                return _objectId;
            }
        }

        /// Index on the spawnable prefab list; unset (ushort.MaxValue) until the object is added to one.
        public ushort PrefabId { get; internal set; } = ushort.MaxValue;

        /// The owning client, or null when the server owns the object.
        public NetworkConnection Owner { get; internal set; }

        /// True when this machine's client owns the object.
        public bool IsOwner => Owner != null && Owner.IsLocalClient;

        internal void Spawned(NetworkConnection owner)
        {
            _ = ObjectId;
            Owner = owner;
        }
    }

    /// A networked script: reaches its NetworkObject (on itself or a parent) and asks it about ownership.
    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    NetworkObject n = t.gameObject.GetComponent<NetworkObject>();
                    if (n != null) return n;
                }
                return null;
            }
        }

        public bool IsOwner { get { NetworkObject n = NetworkObject; return n != null && n.IsOwner; } }
    }
}
