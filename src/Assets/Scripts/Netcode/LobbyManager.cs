/*
 * Runs Steam lobbies and the Netcode session behind them from one object that survives scene
 * loads. When LobbyScene loads, it finds or spawns a NetworkManager and hooks the Steam lobby
 * callbacks and connection approval. A host creates a lobby, publishes its Steam ID and a random
 * six-letter code as lobby data, keeps the password locally and starts hosting. A joiner enters a
 * lobby, then OnLobbyEntered aims the transport at the host and starts a client whose payload
 * carries its Steam ID and password. ApprovalCheck records each approved client's Steam ID so
 * HandleClientConnected can add that player to the replicated LobbyPlayers list.
 */
using Netcode.Transports.Facepunch;
using Steamworks;
using Steamworks.Data;
using Unity.Collections;
using System;
using System.Threading.Tasks;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = System.Random;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public class LobbyManager : NetworkBehaviour
{
    /// <summary>
    /// Set in Awake to the first instance; later copies destroy themselves.
    /// </summary>
    public static LobbyManager Instance { get; private set; }

    [SerializeField] private GameObject networkManagerPrefab;
    private NetworkManager networkManager;
    public Lobby CurrentLobby { get; private set; }
    
    /// <summary>
    /// Created in Awake, before the object spawns; only server-side code paths here change it.
    /// </summary>
    public NetworkList<LobbyPlayerData> LobbyPlayers;
    
    private const string HostAddressKey = "HostAddress";
    private const string LobbyCodeKey = "LobbyCode";
    private string lobbyPassword; // Not in the lobby's data, which anyone reads.

    void Awake()
    {
        // A second copy is destroyed before it can overwrite Instance or create its own list.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; } 
        Instance = this;
        DontDestroyOnLoad(gameObject);
        LobbyPlayers = new NetworkList<LobbyPlayerData>();
    }

    private void OnEnable() { SceneManager.sceneLoaded += OnSceneLoaded; }
    /// <summary>
    /// Unhooking here matters because the Steam events are static and would otherwise keep calling
    /// into a disabled or destroyed manager.
    /// </summary>
    private void OnDisable() { SceneManager.sceneLoaded -= OnSceneLoaded; UnsubscribeFromNetworkEvents(); }

    private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        // The NetworkManager is looked up only when LobbyScene loads, so networkManager stays
        // null, and no events are hooked, until that scene has loaded once.
        if (scene.name == "LobbyScene") { InitializeNetworkManager(); }
    }

    private void InitializeNetworkManager()
    {
        networkManager = FindFirstObjectByType<NetworkManager>();
        // An existing NetworkManager in the scene is reused; the prefab is instantiated only when
        // none is found.
        if (networkManager == null) { networkManager = Instantiate(networkManagerPrefab).GetComponent<NetworkManager>(); }
        // Removing handlers before adding them keeps each one attached once when LobbyScene loads
        // again; removing a delegate that was never added does nothing.
        UnsubscribeFromNetworkEvents();
        SubscribeToNetworkEvents();
    }
    
    private void SubscribeToNetworkEvents()
    {
        if (networkManager == null) return;
        SteamMatchmaking.OnLobbyCreated += OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered += OnLobbyEntered;
        SteamFriends.OnGameLobbyJoinRequested += OnGameLobbyJoinRequested;
        networkManager.ConnectionApprovalCallback += ApprovalCheck;
    }
    
    private void UnsubscribeFromNetworkEvents()
    {
        if (networkManager == null) return;
        SteamMatchmaking.OnLobbyCreated -= OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered -= OnLobbyEntered;
        SteamFriends.OnGameLobbyJoinRequested -= OnGameLobbyJoinRequested;
        networkManager.ConnectionApprovalCallback -= ApprovalCheck;
    }
    
    /// <summary>
    /// The server tracks connects and disconnects to keep LobbyPlayers current, while a pure client
    /// only listens for its own disconnection.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        if (IsServer)
        {
            networkManager.OnClientConnectedCallback += HandleClientConnected;
            networkManager.OnClientDisconnectCallback += HandleClientDisconnect;
        }
        if (IsClient && !IsServer)
        {
            networkManager.OnClientDisconnectCallback += HandleClientDisconnect_ClientSide;
        }
        // The host also gets this mapping from ApprovalCheck; here it is set directly from its
        // local client ID.
        if (IsHost)
        {
            clientIdToSteamId[networkManager.LocalClientId] = SteamClient.SteamId;
        }
    }
    
    public override void OnNetworkDespawn()
    {
        if (IsServer)
        {
            networkManager.OnClientConnectedCallback -= HandleClientConnected;
            networkManager.OnClientDisconnectCallback -= HandleClientDisconnect;
        }
        if (IsClient && !IsServer)
        {
            networkManager.OnClientDisconnectCallback -= HandleClientDisconnect_ClientSide;
        }
    }
    
    /// <summary>
    /// Filled by ApprovalCheck and read by AddPlayerToList, so approval must run before the
    /// connected callback for a player to be listed; entries are dropped on disconnect.
    /// </summary>
    private Dictionary<ulong, ulong> clientIdToSteamId = new Dictionary<ulong, ulong>();

    /// <summary>
    /// Decides each incoming connection on the server. A request from the local client ID is the
    /// host and uses its own Steam ID; any other needs a payload of at least eight bytes.
    /// </summary>
    private void ApprovalCheck(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        // We check if the incoming request is from the host itself.
        bool isHost = request.ClientNetworkId == networkManager.LocalClientId;
        
        ulong clientSteamId;

        if (isHost)
        {
            // If it's the host, we can safely use our own Steam ID.
            clientSteamId = SteamClient.SteamId.Value;
            Debug.Log("ApprovalCheck: Approving HOST connection.");
        }
        else
        {
            // If it's a real client, we MUST have the payload.
            byte[] payload = request.Payload;
            // sizeof(ulong) is 8, the size of the Steam ID at the front of the payload; shorter
            // payloads are rejected before any parsing.
            if (payload == null || payload.Length < sizeof(ulong))
            {
                response.Approved = false;
                response.Reason = "Invalid connection payload from remote client.";
                Debug.LogError("ApprovalCheck: Rejected connection due to invalid payload.");
                return;
            }
            
            // The first 8 bytes are read as the Steam ID, and the rest is decoded as UTF-8 and
            // compared with lobbyPassword; for password "abc" the payload is 11 bytes, and bytes 8
            // to 10 give "abc". A mismatch is still approved when the sender is on the host's
            // friends list.
            clientSteamId = BitConverter.ToUInt64(payload, 0);
            // The password follows the Steam ID; the host's friends may come without it.
            if (Encoding.UTF8.GetString(payload, sizeof(ulong), payload.Length - sizeof(ulong)) != lobbyPassword && !new Friend(clientSteamId).IsFriend)
            {
                response.Approved = false;
                response.Reason = "Incorrect password.";
                Debug.LogError("ApprovalCheck: Rejected connection due to incorrect password.");
                return;
            }
            Debug.Log($"ApprovalCheck: Approving REMOTE CLIENT {request.ClientNetworkId} connection.");
        }


        // Stored before approval completes, so the mapping is in place when HandleClientConnected
        // runs for this client.
        clientIdToSteamId[request.ClientNetworkId] = clientSteamId;

        response.Approved = true;
        // CreatePlayerObject spawns the player prefab for the client; Pending false finishes the
        // decision at once.
        response.CreatePlayerObject = true;
        response.Pending = false;
    }

    private void HandleClientConnected(ulong clientId)
    {
        Debug.Log($"HandleClientConnected: Client {clientId} connected.");
        AddPlayerToList(clientId);
    }
    
    private void HandleClientDisconnect(ulong clientId)
    {
        Debug.Log($"HandleClientDisconnect: Client {clientId} disconnected.");
        // At most one roster entry is removed: the first whose ClientId matches.
        if (clientIdToSteamId.ContainsKey(clientId))
        {
            clientIdToSteamId.Remove(clientId);
        }

        for (int i = 0; i < LobbyPlayers.Count; i++)
        {
            if (LobbyPlayers[i].ClientId == clientId)
            {
                LobbyPlayers.RemoveAt(i);
                break;
            }
        }

        // ServerClientId is the host's own ID, so the whole lobby is torn down when the host
        // itself disconnects.
        if (clientId == NetworkManager.ServerClientId)
        {
            Debug.Log("Host disconnected or lobby is empty. Shutting down.");
            ShutdownLobby();
        }
    }
    
    /// <summary>
    /// On a pure client, any disconnect callback, whichever ID it carries, leaves the Steam lobby
    /// and returns to the find-lobby panel.
    /// </summary>
    private void HandleClientDisconnect_ClientSide(ulong clientId)
    {
        Debug.Log("Disconnected from server. Returning to main menu.");
        ShutdownLobby();
    }
    
    private void AddPlayerToList(ulong clientId)
    {
        // A client with no recorded Steam ID is logged and left out of the roster.
        if (clientIdToSteamId.TryGetValue(clientId, out ulong steamId))
        {
            // New players start on the red team; the name is read from Steam for that ID and
            // stored in a 64-byte fixed string.
            var newPlayerData = new LobbyPlayerData
            {
                SteamId = steamId,
                ClientId = clientId,
                SteamName = new Steamworks.Friend(steamId).Name,
                Team = Team.Red
            };
            LobbyPlayers.Add(newPlayerData);
        }
        else
        {
            Debug.LogError($"Could not find SteamID for ClientID {clientId}");
        }
    }

    public void RequestTeamSwitch()
    {
        SwitchTeamServerRpc();
    }
    
    /// <summary>
    /// Any client may call this; the sender ID picks the entry, so a caller can only switch its own
    /// team.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void SwitchTeamServerRpc(ServerRpcParams rpcParams = default)
    {
        ulong senderClientId = rpcParams.Receive.SenderClientId;
        for (int i = 0; i < LobbyPlayers.Count; i++)
        {
            if (LobbyPlayers[i].ClientId == senderClientId)
            {
                // Entries are structs, so the copy is edited and written back by index, and only
                // the write-back changes the list; Red becomes Blue, anything else becomes Red.
                var player = LobbyPlayers[i];
                player.Team = (player.Team == Team.Red) ? Team.Blue : Team.Red;
                LobbyPlayers[i] = player;
                break;
            }
        }
    }
    
    /// <summary>
    /// Being async void, this cannot be awaited by the caller, and failures reach only the log;
    /// Steam caps the lobby at 8 members.
    /// </summary>
    public async void CreateLobby(string password)
    {
        try
        {
            Lobby? lobbyResult = await SteamMatchmaking.CreateLobbyAsync(maxMembers: 8);
            if (lobbyResult is Lobby lobby) { HandleLobbyCreation(lobby, password); }
            else { Debug.LogError("Lobby could not be created!"); }
        }
        catch (Exception e) { Debug.LogError($"Error creating lobby: {e.Message}"); }
    }
    
    /// <summary>
    /// The work is synchronous and the task is already finished; on an exception its result is null
    /// rather than an empty list.
    /// </summary>
    public Task<List<Lobby>> GetFriendLobbies()
    {
        List<Lobby> friendLobbies = new();
        try
        {
            foreach (Friend friend in SteamFriends.GetFriends())
            {
                if (friend.IsPlayingThisGame && friend.GameInfo.HasValue && friend.GameInfo.Value.Lobby is Lobby lobby && lobby.Id.IsValid)
                { friendLobbies.Add(lobby); }
            }
        }
        catch (Exception e) { Debug.LogError($"Error getting friend lobbies: {e.Message}"); return Task.FromResult<List<Lobby>>(null); }
        return Task.FromResult(friendLobbies);
    }
    
    public async void JoinLobby(Lobby lobby)
    {
        // Clears any password from an earlier join so it is not sent to this lobby's host.
        lobbyPassword = "";
        try
        {
            RoomEnter joinResult = await lobby.Join();
            if (joinResult != RoomEnter.Success) { Debug.LogError($"Failed to join lobby. Reason: {joinResult}"); }
        }
        catch (Exception e) { Debug.LogError($"An exception occurred while joining lobby: {e.Message}"); }
    }

    public async void JoinLobbyByCode(string lobbyCode, string password)
    {
        Debug.Log($"STEP 1: Searching for lobby with code: {lobbyCode}");
        try
        {
            // Asks Steam for lobbies whose LobbyCode data equals the code; when several match, the
            // first is joined.
            var lobbyQuery = SteamMatchmaking.LobbyList;
            lobbyQuery = lobbyQuery.WithKeyValue(LobbyCodeKey, lobbyCode);
            
            Lobby[] lobbies = await lobbyQuery.RequestAsync();

            if (lobbies == null || lobbies.Length == 0)
            {
                Debug.LogError($"STEP 2: FAILED. No lobby found with code: {lobbyCode}");
                return;
            }
            Debug.Log($"STEP 2: SUCCESS. Found {lobbies.Length} lobby/lobbies.");

            Lobby lobbyToJoin = lobbies[0];
            // Stored before joining because OnLobbyEntered packs it into the connection payload;
            // Steam does not check it, ApprovalCheck on the host does.
            lobbyPassword = password;
            Debug.Log("STEP 3-4: The host checks the password.");

            Debug.Log($"STEP 5: Attempting to join Steam lobby {lobbyToJoin.Id}...");
            // Success only means the Steam lobby was entered; the Netcode connection starts
            // afterwards from OnLobbyEntered.
            RoomEnter joinResult = await lobbyToJoin.Join();
            Debug.Log($"STEP 6: Join attempt finished. Result: {joinResult}");

            if (joinResult != RoomEnter.Success)
            {
                Debug.LogError($"STEP 7: FAILED to join lobby. Reason: {joinResult}");
            }
            else
            {
                 Debug.Log("STEP 7: SUCCESS. Joined Steam lobby. OnLobbyEntered should now be called.");
            }
        }
        catch (Exception e) { Debug.LogError($"An exception occurred while joining lobby: {e.Message}"); }
    }

    public void LeaveLobby() { ShutdownLobby(); }
    
    /// <summary>
    /// The host's Steam ID goes into lobby data so joiners know where to connect, and the code
    /// makes the lobby findable by JoinLobbyByCode; the password stays in a field only.
    /// </summary>
    private void HandleLobbyCreation(Lobby lobby, string password)
    {
        CurrentLobby = lobby;

        string lobbyCode = GenerateLobbyCode();

        lobby.SetData(HostAddressKey, SteamClient.SteamId.ToString());
        lobby.SetData(LobbyCodeKey, lobbyCode);
        lobbyPassword = password;

        // A public lobby can be found by the code search in JoinLobbyByCode.
        lobby.SetPublic();
        lobby.SetJoinable(true);

        Debug.Log($"Lobby {lobby.Id} created with code {lobbyCode}!");

        UIManager.Instance.ShowInLobbyPanel();
        
        UIManager.Instance.UpdateLobbyInfoText(lobbyCode, password);

        // Hosting starts only after the lobby data is set; the host then passes ApprovalCheck as a
        // local request.
        networkManager.StartHost();
    }
    
    private void OnLobbyCreated(Result result, Lobby lobby) {}
    /// <summary>
    /// Clears the stored password before joining, as JoinLobby does.
    /// </summary>
    private async void OnGameLobbyJoinRequested(Lobby lobby, SteamId friendSteamId) { lobbyPassword = ""; await lobby.Join(); }
    private void OnLobbyEntered(Lobby lobby)
    {
        CurrentLobby = lobby;
        Debug.Log($"Joined lobby {lobby.Id}");
        UIManager.Instance.ShowInLobbyPanel();
        
        string lobbyCode = lobby.GetData(LobbyCodeKey);
        UIManager.Instance.UpdateLobbyInfoText(lobbyCode, lobbyPassword);

        // Only a peer not already hosting starts a client; the creator hosts from
        // HandleLobbyCreation.
        if (!networkManager.IsHost)
        {
            var transport = networkManager.GetComponent<FacepunchTransport>();
            // The host's Steam ID is parsed back from the text HandleLobbyCreation stored.
            transport.targetSteamId = ulong.Parse(lobby.GetData(HostAddressKey));
            
            // The client packs its own ID into the payload, then the lobby's password.
            networkManager.NetworkConfig.ConnectionData = BitConverter.GetBytes(SteamClient.SteamId).Concat(Encoding.UTF8.GetBytes(lobbyPassword)).ToArray();
            
            // The payload must be set before StartClient, since it travels with the connection
            // request that ApprovalCheck reads.
            networkManager.StartClient();
        }
    }
    
    /// <summary>
    /// Shared by leave, host disconnect and client disconnect; each step is guarded, so a call with
    /// no lobby or no running session still resets the UI.
    /// </summary>
    private void ShutdownLobby()
    {
        if (CurrentLobby.Id.IsValid)
        {
            Debug.Log($"Leaving Steam lobby {CurrentLobby.Id}");
            CurrentLobby.Leave();
            // Resetting to default makes the Id check fail on a repeat call, so the lobby is left
            // once.
            CurrentLobby = default;
        }
        if (networkManager != null && (networkManager.IsServer || networkManager.IsClient))
        {
            // Only the server clears the roster, since only server code edits the NetworkList.
            if (networkManager.IsServer) { LobbyPlayers.Clear(); }
            networkManager.Shutdown();
        }
        UIManager.Instance.ShowFindLobbyPanel();
        UIManager.Instance.ClearPlayerCards();
    }
    
    /// <summary>
    /// Generates a random string of uppercase letters.
    /// </summary>
    /// <returns>A 6-character code.</returns>
    private string GenerateLobbyCode()
    {
        // Create a random number generator instance.
        Random random = new Random();
        
        // Use a StringBuilder for efficient string creation.
        StringBuilder sb = new StringBuilder();

        // Loop 6 times...
        for (int i = 0; i < 6; i++)
        {
            // ...and append a random character from the allowed string to the builder.
            sb.Append("ABCDEFGHIJKLMNOPQRSTUVWXYZ"[random.Next("ABCDEFGHIJKLMNOPQRSTUVWXYZ".Length)]);
        }
        // Return the final string.
        return sb.ToString();
    }
}
