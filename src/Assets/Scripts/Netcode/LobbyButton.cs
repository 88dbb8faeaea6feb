using UnityEngine;
using Steamworks.Data;

/// <summary>
/// Holds the Steam lobby this list entry stands for; Initialize sets it and nothing else changes
/// it.
/// </summary>
public class LobbyButton : MonoBehaviour
{
    // This property holds the actual Lobby object.
    public Lobby AssociatedLobby { get; private set; }

    /// <summary>
    /// Initializes the button with its corresponding lobby data.
    /// </summary>
    public void Initialize(Lobby lobby)
    {
        AssociatedLobby = lobby;
    }
}
