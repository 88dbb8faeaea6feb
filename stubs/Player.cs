// Stand-in for the Unity player: builds and loads LobbyScene, then turns each line typed on standard input into a
// click (or what another Steam user does), runs a frame and prints the screen.
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using Netcode.Transports.Facepunch;
using Steamworks;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Player
{
    public static void Main()
    {
        GameObject networkManagerPrefab = new GameObject();
        // Kept inactive so FindObjects, which sees active objects only, does not find this
        // NetworkManager; in Unity a prefab asset is not part of the scene at all.
        networkManagerPrefab.SetActive(false);
        networkManagerPrefab.AddComponent<NetworkManager>();
        networkManagerPrefab.AddComponent<FacepunchTransport>();
        LobbyManager lobbyManager = Make<LobbyManager>();
        Set(lobbyManager, "networkManagerPrefab", networkManagerPrefab);

        UIManager uiManager = Make<UIManager>();
        GameObject findLobbyPanel = new GameObject(), inLobbyPanel = new GameObject();
        inLobbyPanel.SetActive(false);
        TextMeshProUGUI lobbyInfoText = Make<TextMeshProUGUI>();
        PlayerCard[] playerCards = new PlayerCard[8];
        GameObject[] hostStars = new GameObject[8];
        LobbyButton[] lobbyButtons = new LobbyButton[4];
        for (int i = 0; i < 8; i++)
        {
            playerCards[i] = Make<PlayerCard>();
            Set(playerCards[i], "nameText", playerCards[i].gameObject.AddComponent<TextMeshProUGUI>());
            Set(playerCards[i], "avatarImage", playerCards[i].gameObject.AddComponent<RawImage>());
            Set(playerCards[i], "hostStarIcon", hostStars[i] = new GameObject());
            playerCards[i].gameObject.SetActive(false);
            if (i >= 4) continue;
            lobbyButtons[i] = Make<LobbyButton>();
            lobbyButtons[i].gameObject.AddComponent<Button>();
            lobbyButtons[i].gameObject.SetActive(false);
        }
        Set(uiManager, "findLobbyPanel", findLobbyPanel);
        Set(uiManager, "inLobbyPanel", inLobbyPanel);
        Set(uiManager, "lobbyInfoText", lobbyInfoText);
        Set(uiManager, "playerCards", playerCards);
        Set(uiManager, "lobbyButtons", lobbyButtons);

        GameObject[] scene = { Make<SteamManager>().gameObject, lobbyManager.gameObject, uiManager.gameObject };
        SceneManager.LoadScene("LobbyScene");
        // Start reaches only the components of these three objects, after LoadScene has raised
        // sceneLoaded; Unity calls Start on every active behaviour before its first Update.
        Send(scene, "Start");

        string line;
        while ((line = Console.ReadLine()) != null && line != "quit")
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Append("").ToArray();
            NetworkManager networkManager = UnityEngine.Object.FindFirstObjectByType<NetworkManager>();
            try
            {
                switch (words[0])
                {
                    case "create": lobbyManager.CreateLobby(words[1]); break;
                    case "join": lobbyManager.JoinLobbyByCode(words[1], words[2]); break;
                    case "refresh": uiManager.RefreshLobbyList(); break;
                    case "click": lobbyButtons[int.Parse(words[1]) - 1].GetComponent<Button>().onClick.Invoke(); break;
                    case "team": lobbyManager.RequestTeamSwitch(); break;
                    case "leave": lobbyManager.LeaveLobby(); break;
                    case "friend": HostFriendLobby(words[1], words[2]); break;
                    case "invite": SteamFriends.JoinGame(new Friend(SteamClient.User(words[1]))); break;
                    case "connect": networkManager.ConnectRemoteClient(words[1] == "" ? new byte[0] : BitConverter.GetBytes(SteamClient.User(words[1]).Value).Concat(Encoding.UTF8.GetBytes(words[2])).ToArray()); break;
                    case "drop": networkManager.DisconnectClient(ulong.Parse(words[1])); break;
                    default: throw new FormatException();
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
            {
                Console.WriteLine("Lines: create, join, refresh, click, team, leave, quit, friend, invite, connect, drop (see README)");
            }
            // Update runs once for each input line, after its command, where Unity calls it every
            // frame.
            Send(scene, "Update");

            string screen = findLobbyPanel.activeSelf ? "find lobby" : "in lobby: " + lobbyInfoText.text;
            for (int i = 0; i < 8; i++)
            {
                if (findLobbyPanel.activeSelf && i < 4 && lobbyButtons[i].gameObject.activeSelf) { screen += $" | lobby {i + 1}: {lobbyButtons[i].AssociatedLobby.GetData("LobbyCode")}"; }
                if (!inLobbyPanel.activeSelf || !playerCards[i].gameObject.activeSelf) continue;
                Texture2D avatar = playerCards[i].GetComponent<RawImage>().texture;
                screen += $" | {playerCards[i].GetComponent<TextMeshProUGUI>().text}{(hostStars[i].activeSelf ? " *" : "")}"
                    + $" {avatar?.width ?? 0}x{avatar?.height ?? 0} {lobbyManager.LobbyPlayers[i].Team}";
            }
            string network = networkManager.IsHost ? "host" : networkManager.IsClient ? $"client of {networkManager.GetComponent<FacepunchTransport>().targetSteamId}" : "off";
            Console.WriteLine($"== {screen} | net: {network}");
        }
        Send(scene, "OnApplicationQuit");
    }

    // A friend hosts a lobby, its data set as this game sets them.
    private static void HostFriendLobby(string name, string lobbyCode)
    {
        SteamId friendId = SteamClient.User(name);
        SteamFriends.AddFriend(friendId);
        Steamworks.Data.Lobby lobby = SteamMatchmaking.CreateLobby(friendId);
        lobby.SetData("HostAddress", friendId.ToString());
        lobby.SetData("LobbyCode", lobbyCode);
        lobby.SetPublic();
        lobby.SetJoinable(true);
        Console.WriteLine($"{name} ({friendId}) hosts lobby {lobbyCode}");
    }

    private static T Make<T>() where T : Component, new() { return new GameObject().AddComponent<T>(); }

    // Sets a [SerializeField] field, as the scene file does.
    private static void Set(object target, string field, object value)
    {
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }

    private static void Send(GameObject[] scene, string methodName) { foreach (GameObject gameObject in scene) { gameObject.SendMessage(methodName); } }
}
