/*
 * Shows one lobby player on a UI card. The name and host star are set at once, while the Steam
 * avatar is fetched asynchronously and assigned when it arrives, so the card keeps its earlier
 * image until then.
 */
using System;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PlayerCard : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI nameText;
    [SerializeField] private RawImage avatarImage;
    [SerializeField] private GameObject hostStarIcon;

    public void UpdateDisplay(LobbyPlayerData data, bool isHost)
    {
        nameText.text = data.SteamName.ToString();
        GetSteamAvatar(data.SteamId);
        hostStarIcon.SetActive(isHost);
    }

    private async void GetSteamAvatar(ulong steamId)
    {
        try
        {
            Steamworks.Data.Image? steamAvatar = await SteamFriends.GetLargeAvatarAsync(steamId);
            if (steamAvatar.HasValue)
            {
                var avatarTexture =
                    new Texture2D((int)steamAvatar.Value.Width, (int)steamAvatar.Value.Height, TextureFormat.RGBA32, false);
                // Steam's raw RGBA bytes, sized Width by Height, match the RGBA32 texture and load
                // directly; Apply uploads them for rendering.
                avatarTexture.LoadRawTextureData(steamAvatar.Value.Data);
                avatarTexture.Apply();

                avatarImage.texture = avatarTexture;
                avatarImage.uvRect = new Rect(0, 1, 1, -1); // Y-Flip fix
            }
            else { Debug.LogWarning($"Could not get avatar for SteamID: {steamId}"); }
        }
        catch (Exception e) { Debug.LogError($"Error getting Steam avatar: {e.Message}"); }
    }
}
