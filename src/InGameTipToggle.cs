/*
 * Button that flips the global in-game tip setting, shows the matching sprite and announces the
 * new state in a tip box.
 */
using Legacy;
using UnityEngine;
using UnityEngine.UI;

public class InGameTipToggle : MonoBehaviour
{
    public Image image;

    public Sprite disabledSprite;

    public Sprite enabledSprite;

    /// <summary>
    /// Refreshes the sprite on enable because the setting can change while this object is inactive.
    /// </summary>
    private void OnEnable()
    {
        updateStat();
    }

    public void Toggle()
    {
        Config.inGameTipEnabled = !Config.inGameTipEnabled;
        updateStat();
        if (Config.inGameTipEnabled)
        {
            GameController.Instance.ShowTipBox(Localize.Get("Tips on"), 1f, true, true);
        }
        else
        {
            GameController.Instance.ShowTipBox(Localize.Get("Tips off"), 1f, true, true);
        }
    }

    private void updateStat()
    {
        image.sprite = (Config.inGameTipEnabled ? enabledSprite : disabledSprite);
    }
}
