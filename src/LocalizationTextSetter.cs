/*
 * Replaces a Text's content with its localized phrase each time the object is enabled, using the
 * text first seen as the lookup key. Alignment changes only for english and persian, and only when
 * shouldChangeAlignment is set.
 */
using UnityEngine;
using UnityEngine.UI;

public class LocalizationTextSetter : MonoBehaviour
{
    public Text target;

    private string mainText;

    public bool shouldChangeAlignment;

    private void OnEnable()
    {
        Translate();
    }

    public void Translate()
    {
        if (target == null)
        {
            target = GetComponent<Text>();
            if (target == null)
            {
                return;
            }
        }
        if (target != null && shouldChangeAlignment)
        {
            if (Localize.CurrentLanguage == Localize.Language.english)
            {
                target.alignment = TextAnchor.UpperLeft;
            }
            else if (Localize.CurrentLanguage == Localize.Language.persian)
            {
                target.alignment = TextAnchor.UpperRight;
            }
        }
        // The key is captured once, so later calls look up the original key rather than the
        // already translated text; a PersianText supplies its RawText instead.
        if (mainText == null)
        {
            if (target is PersianText)
            {
                mainText = ((PersianText)target).RawText;
            }
            else
            {
                mainText = target.text;
            }
        }
        target.text = Localize.Get(mainText ?? "");
    }
}
