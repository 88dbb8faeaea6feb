// Stand-in for Netcode for GameObjects, Unity.Collections and the Facepunch transport. Nothing crosses a network:
// what the transport would report comes in through ConnectRemoteClient and DisconnectClient.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkConfig { public byte[] ConnectionData = new byte[0]; }

    public class NetworkManager : MonoBehaviour
    {
        public struct ConnectionApprovalRequest { public ulong ClientNetworkId; public byte[] Payload; }
        public class ConnectionApprovalResponse { public bool Approved, CreatePlayerObject, Pending; public string Reason; }

        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;
        public NetworkConfig NetworkConfig = new();
        public const ulong ServerClientId = 0;
        /// <summary>
        /// Fixed at 0 here, so every peer, a client included, has the server's ID; in Netcode a
        /// client receives its own nonzero ID from the server.
        /// </summary>
        public ulong LocalClientId => 0;
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;

        private ulong nextClientId = 1;
        private NetworkBehaviour[] spawned = new NetworkBehaviour[0];

        public bool StartHost()
        {
            if (!StartNetwork(true)) return false;
            if (Approve(LocalClientId, NetworkConfig.ConnectionData)) { OnClientConnectedCallback?.Invoke(LocalClientId); }
            return true;
        }

        public bool StartClient() { return StartNetwork(false); }

        public void Shutdown()
        {
            foreach (NetworkBehaviour behaviour in spawned) { behaviour.OnNetworkDespawn(); }
            spawned = new NetworkBehaviour[0];
            IsServer = IsClient = false;
        }

        // Stand-in only: a remote client connects with that payload.
        public void ConnectRemoteClient(byte[] payload)
        {
            ulong clientId = nextClientId++;
            if (IsServer && Approve(clientId, payload)) { OnClientConnectedCallback?.Invoke(clientId); }
        }

        // On a client, 0 is the host going away.
        public void DisconnectClient(ulong clientId) { OnClientDisconnectCallback?.Invoke(clientId); }

        private bool StartNetwork(bool host)
        {
            if (IsClient) { Debug.LogWarning("Cannot start while an instance is already running"); return false; }
            IsServer = host;
            IsClient = true;
            spawned = FindObjects<NetworkBehaviour>().ToArray();
            foreach (NetworkBehaviour behaviour in spawned) { behaviour.manager = this; behaviour.OnNetworkSpawn(); }
            return true;
        }

        /// <summary>
        /// With no ConnectionApprovalCallback, every client is refused here, whereas Netcode
        /// approves all clients when connection approval is turned off.
        /// </summary>
        private bool Approve(ulong clientId, byte[] payload)
        {
            var response = new ConnectionApprovalResponse();
            ConnectionApprovalCallback?.Invoke(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload }, response);
            if (!response.Approved) { Debug.Log($"Client {clientId} refused: {response.Reason}"); }
            return response.Approved;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        internal NetworkManager manager;
        public bool IsServer => manager?.IsServer == true;
        public bool IsClient => manager?.IsClient == true;
        public bool IsHost => manager?.IsHost == true;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    public class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; }

    // A direct call runs on this peer.
    public struct ServerRpcParams { public ServerRpcReceiveParams Receive; }
    public struct ServerRpcReceiveParams { public ulong SenderClientId; }

    public struct NetworkListEvent<T> { }

    public class NetworkList<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);
        public event OnListChangedDelegate OnListChanged;
        private readonly List<T> list = new();

        public int Count => list.Count;
        public T this[int index] { get => list[index]; set { list[index] = value; Changed(); } }
        public void Add(T item) { list.Add(item); Changed(); }
        public void RemoveAt(int index) { list.RemoveAt(index); Changed(); }
        public void Clear() { list.Clear(); Changed(); }
        /// <summary>
        /// Every change raises an empty event with no type, index or value, unlike Netcode's
        /// NetworkListEvent, which carries them.
        /// </summary>
        private void Changed() { OnListChanged?.Invoke(new NetworkListEvent<T>()); }
    }

    public interface IReaderWriter { }
    public interface INetworkSerializable { void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter; }
    /// <summary>
    /// SerializeValue does nothing here; in Netcode it reads or writes the value.
    /// </summary>
    public struct BufferSerializer<T> where T : IReaderWriter { public void SerializeValue<TValue>(ref TValue value) { } }
}

namespace Unity.Collections
{
    public struct FixedString64Bytes
    {
        private string value;
        public static implicit operator FixedString64Bytes(string value) { return new FixedString64Bytes { value = value }; }
        public override string ToString() { return value ?? ""; }
    }
}

namespace Netcode.Transports.Facepunch
{
    public class FacepunchTransport : UnityEngine.MonoBehaviour { public ulong targetSteamId; }
}
