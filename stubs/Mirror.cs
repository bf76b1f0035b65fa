// Stand-in for Mirror networking in host mode: this process is the server and the host's own
// client at once. Commands and Rpcs run in place, as Mirror runs them for the host's own player;
// the other clients' machines are not run. SyncVar hooks are called after each frame's updates.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    public class SyncVarAttribute : Attribute
    {
        public string hook;
    }

    public class CommandAttribute : Attribute { }
    public class ClientRpcAttribute : Attribute { }
    public class TargetRpcAttribute : Attribute { }
    public class ServerAttribute : Attribute { }
    public class ClientAttribute : Attribute { }

    public class NetworkConnection
    {
        public NetworkIdentity identity;
    }

    public static class NetworkClient
    {
        // The host client's own connection.
        public static NetworkConnection connection = new NetworkConnection();
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public uint netId;
        public NetworkConnection connectionToClient;
    }

    public static class NetworkServer
    {
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        static uint nextNetId = 1;

        static NetworkServer() =>
            Engine.afterUpdate += () => { foreach (NetworkIdentity identity in spawned.Values.ToArray()) foreach (NetworkBehaviour b in Behaviours(identity.transform)) b.SyncVars(); };

        public static void Spawn(GameObject obj, NetworkConnection ownerConnection = null)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            identity.netId = nextNetId++;
            identity.connectionToClient = ownerConnection;
            if (ownerConnection != null) ownerConnection.identity = identity;
            spawned.Add(identity.netId, identity);
            foreach (NetworkBehaviour b in Behaviours(obj.transform).ToArray())
            {
                b.SyncVars();
                b.OnStartServer();
            }
        }

        // The object's NetworkBehaviours and those of its children.
        static IEnumerable<NetworkBehaviour> Behaviours(Transform t) =>
            t.gameObject.components.OfType<NetworkBehaviour>().Concat(t.children.SelectMany(Behaviours));

        // Stops the host: the spawned objects and the host client's connection are forgotten.
        public static void Shutdown()
        {
            spawned.Clear();
            nextNetId = 1;
            NetworkClient.connection = new NetworkConnection();
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        readonly Dictionary<FieldInfo, object> synced = new Dictionary<FieldInfo, object>();

        NetworkIdentity Identity()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.GetComponent<NetworkIdentity>() is NetworkIdentity identity) return identity;
            return null;
        }

        public bool isServer => Identity() is NetworkIdentity identity && identity.netId != 0;
        public bool isLocalPlayer => Identity() is NetworkIdentity identity && identity == NetworkClient.connection.identity;

        public virtual void OnStartServer() { }

        // Calls the hook of every SyncVar whose value changed since the last call, as the host's
        // client sees it.
        internal void SyncVars()
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = GetType(); t != typeof(NetworkBehaviour); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(flags))
                {
                    if (field.GetCustomAttribute<SyncVarAttribute>() is not SyncVarAttribute sync) continue;
                    object value = field.GetValue(this);
                    if (synced.TryGetValue(field, out object old) && !Equals(old, value) && sync.hook != null)
                        t.GetMethod(sync.hook, flags).Invoke(this, new[] { old, value });
                    synced[field] = value;
                }
        }
    }
}
