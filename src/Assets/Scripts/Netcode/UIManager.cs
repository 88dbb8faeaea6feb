/*
 * Drives the lobby screens. It switches between the find-lobby and in-lobby panels and shows the
 * lobby code and password. It redraws one player card for each entry of LobbyManager's networked
 * player list whenever that list changes. It also fills a fixed row of buttons with friends'
 * lobbies, and each button joins its lobby when clicked. The static Instance keeps a single
 * UIManager.
 */
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class UIManager : MonoBehaviour
{
    public static UIManager Instance { get; private set; }

    [SerializeField] private GameObject findLobbyPanel;
    [SerializeField] private GameObject inLobbyPanel;
    [SerializeField] private TextMeshProUGUI lobbyInfoText;
    [SerializeField] private PlayerCard[] playerCards;
    [SerializeField] private LobbyButton[] lobbyButtons;

    void Awake()
    {
        // A later copy destroys its own GameObject and returns before taking Instance, so the
        // first UIManager stays the one others reach.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
    }

    void Start()
    {
        // Needs LobbyManager.Instance set before this Start runs; from then on, every change to
        // the player list redraws the cards.
        LobbyManager.Instance.LobbyPlayers.OnListChanged += OnLobbyPlayersChanged;
    }

    public void ShowFindLobbyPanel()
    {
        inLobbyPanel.SetActive(false);
        findLobbyPanel.SetActive(true);
    }

    public void ShowInLobbyPanel()
    {
        findLobbyPanel.SetActive(false);
        inLobbyPanel.SetActive(true);
    }

    public void UpdateLobbyInfoText(string lobbyCode, string password)
    {
        lobbyInfoText.text = $"Code: {lobbyCode} Password: {password}";
    }

    public void ClearPlayerCards()
    {
        foreach (PlayerCard card in playerCards) { card.gameObject.SetActive(false); }
    }

    private void OnLobbyPlayersChanged(NetworkListEvent<LobbyPlayerData> changeEvent)
    {
        // The event's details are ignored: all cards are hidden and card i is redrawn from player
        // i. With three players, cards 0 to 2 show and the rest stay hidden. The list must not
        // hold more players than there are cards.
        ClearPlayerCards();
        NetworkList<LobbyPlayerData> players = LobbyManager.Instance.LobbyPlayers;
        for (int i = 0; i < players.Count; i++)
        {
            playerCards[i].gameObject.SetActive(true);
            // The flag is true only for the player whose ClientId is the server's, the host.
            playerCards[i].UpdateDisplay(players[i], players[i].ClientId == NetworkManager.ServerClientId);
        }
    }

    // Called by the Refresh button.
    public async void RefreshLobbyList()
    {
        var lobbies = await LobbyManager.Instance.GetFriendLobbies();
        for (int i = 0; i < lobbyButtons.Length; i++)
        {
            LobbyButton lobbyButton = lobbyButtons[i];
            // With a null result or fewer lobbies than buttons, the extra buttons are hidden: two
            // lobbies and four buttons leave the last two hidden.
            bool shown = lobbies != null && i < lobbies.Count;
            lobbyButton.gameObject.SetActive(shown);
            if (!shown) continue;

            lobbyButton.Initialize(lobbies[i]);
            Button button = lobbyButton.GetComponent<Button>();
            // Clearing first keeps repeated refreshes from stacking join calls on one button; the
            // click reads AssociatedLobby only when pressed.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => LobbyManager.Instance.JoinLobby(lobbyButton.AssociatedLobby));
        }
    }
}
