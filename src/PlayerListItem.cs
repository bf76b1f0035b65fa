/*
 * Shows one lobby row for a player: the name, a coloured ready label and a Steam avatar.
 * SetPlayerValues fills the row from its public fields and asks Steam for the avatar. If Steam has
 * not loaded the avatar yet, it arrives later through the AvatarImageLoaded callback registered in
 * Start and is matched by Steam ID. GetSteamImageAsTexture copies the avatar's RGBA pixels into a
 * new texture.
 */
using UnityEngine;
using UnityEngine.UI;
using Steamworks;
using Mirror;
using TMPro;

public class PlayerListItem : MonoBehaviour
{
    public string PlayerName;
    public int ConnectionID;
    public ulong PlayerSteamID;
    private bool AvatarRecieved;

    public TMP_Text PlayerNameText;
    public RawImage PlayerIcon;
    public TMP_Text PLayerReadyText;
    public bool Ready;

    protected Callback<AvatarImageLoaded_t> ImageLoaded;

    void Start(){
        ImageLoaded = Callback<AvatarImageLoaded_t>.Create(OnImageLoaded);
    }

    void OnDestroy(){
        // A destroyed row stops receiving avatar events.
        ImageLoaded?.Dispose();
    }

    public void ChangeReadyState()
    {
        if (Ready)
        {
            PLayerReadyText.text = "Готов";
            PLayerReadyText.color = Color.green;
        }
        else
        {
            PLayerReadyText.text = "Похуй";
            PLayerReadyText.color = Color.red;
        }
    }

    private void GetPlayerIcon(){
        int ImageId = SteamFriends.GetLargeFriendAvatar((CSteamID)PlayerSteamID);

        // -1 means Steam has not loaded the avatar yet; the image is then filled in by
        // OnImageLoaded.
        if(ImageId == -1) return;
        PlayerIcon.texture = GetSteamImageAsTexture(ImageId);
    }

    public void SetPlayerValues(){
        PlayerNameText.text = PlayerName;
        ChangeReadyState();

        if(!AvatarRecieved){
            GetPlayerIcon();
        }
    }

    private void OnImageLoaded(AvatarImageLoaded_t callback){
        // The callback fires for any user's avatar, so each row keeps only its own player's.
        if(callback.m_steamID.m_SteamID == PlayerSteamID){
            PlayerIcon.texture = GetSteamImageAsTexture(callback.m_iImage);
        }
        else {
            return;
        }
    }

    private Texture2D GetSteamImageAsTexture(int iImage){
        Texture2D texture = null;

        bool isValid = SteamUtils.GetImageSize(iImage, out uint width, out uint height);

        if(isValid){
            // The buffer holds 4 bytes per pixel; a 64×64 image needs 16,384 bytes.
            byte[] image = new byte[width * height * 4];

            isValid = SteamUtils.GetImageRGBA(iImage, image, (int)(width * height * 4));

            if(isValid){
                // The last argument makes the texture linear, so the pixel bytes are used without
                // sRGB conversion.
                texture = new Texture2D((int)width, (int)height, TextureFormat.RGBA32, false, true);
                texture.LoadRawTextureData(image);
                texture.Apply();
            }
        }
        // The flag is set whether or not the copy succeeded, so later SetPlayerValues calls skip
        // the request; on failure the returned texture is null.
        AvatarRecieved = true;
        return texture;
    }
}
