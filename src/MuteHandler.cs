/*
 * Keeps a mute button's sprite and the AudioManager in step with the stored Legacy.Config.isMute
 * flag, which Toggle flips.
 */
using UnityEngine;
using UnityEngine.UI;

public class MuteHandler : MonoBehaviour
{
    public Image targetImage; 
    public Sprite normalSprite;
    public Sprite muteSprite;

    void Awake()
    {
        // Applies the stored flag on load so the icon and audio match the saved setting.
        setMute(Legacy.Config.isMute);
    }

    public void Toggle()
    {
        setMute(!Legacy.Config.isMute);
        // The bloom effect runs only when a Menu instance exists.
        if (Menu.Instance != null)
            Menu.Instance.bloomEffect(this.gameObject, 0.5f);
        
    }

    void setMute(bool state)
    {
        Legacy.Config.isMute = state;
        targetImage.sprite = state ? muteSprite : normalSprite;
        AudioManager.SetMute(state);
    }
}
