/*
 * A Text label that holds English and Persian strings and fonts and swaps between them whenever
 * the shared IsPersian flag changes, mirroring left and right alignment for Persian.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/**
 * At its core it's a normal `Text` component but can hold
 * both persian and english value and switch between them
 * when called with the `IsPersian` bool
 */
public class DualText : PersianText
{
    /// <summary>
    /// Shared by every instance, and the event lets all live labels refresh together.
    /// </summary>
    private static bool _isPersian;
    private static Action OnLanguageChanged;

    public static bool IsPersian { 
        get
            {
                return _isPersian;
            }
        set
            {
                // Assigning the current value again fires nothing, so labels refresh only on a
                // real change.
                if (value != _isPersian)
                {
                    _isPersian = value;
                    OnLanguageChanged?.Invoke();
                }
            }
    }

    [Header("Dual Text english")]
    public string englishText;
    public Font englishFont;
    public TextAnchor englishAlignment;

    [Header("Dual Text persian")] 
    public string persianText;
    public Font persianFont;
    
    public bool ChangeAlignment = true;

    protected override void Start()
    {
        base.Start();
        // An empty font slot falls back to the font already set on the component.
        if (englishFont == null)
            englishFont = this.font;

        if (persianFont == null)
            persianFont = this.font;

        UpdateText();
        OnLanguageChanged += UpdateText;
    }

    public void UpdateText()
    {
        if (IsPersian)
        {
            if (ChangeAlignment)
            { 
                // Mirrors by name: UpperLeft becomes UpperRight and MiddleRight becomes
                // MiddleLeft. Centered anchors contain neither word, so they keep the current
                // alignment.
                if (englishAlignment.ToString().Contains("Left"))
                {
                    alignment = (TextAnchor) Enum.Parse(typeof(TextAnchor), englishAlignment.ToString().Replace("Left", "Right"));
                } else if (englishAlignment.ToString().Contains("Right"))
                {
                    alignment = (TextAnchor) Enum.Parse(typeof(TextAnchor), englishAlignment.ToString().Replace("Right", "Left"));
                }
            }
            text = persianText;
            font = persianFont;
        }
        else
        {
            text = englishText;
            font = englishFont;
            if (ChangeAlignment)
            {
                alignment = englishAlignment;
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Unsubscribes so the static event stops calling a destroyed component.
        OnLanguageChanged -= UpdateText;
    }
}
