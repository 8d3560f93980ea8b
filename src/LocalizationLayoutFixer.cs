/*
 * Adjusts one Text and/or a set of sibling transforms for right-to-left languages when the object
 * starts, using Localize's rtl flag for the current language. The chosen mode decides the change:
 * fixFontSize and fixAlignment act only when the language is right-to-left, while
 * fixTextAligunment picks between the rtl and english anchors every time. fix can be called again
 * after a language switch, but each call flips the children's order.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class LocalizationLayoutFixer : MonoBehaviour
{
    [Serializable]
    public enum FixMode
    {
        fixFontSize,
        fixAlignment,
        fixTextAligunment
    }

    public Text Target;

    public FixMode fixMode;

    [Header("for RTL")]
    public int rtlBestFitMaxSize;

    public TextAnchor rtlAlignemnt;

    public TextAnchor englishAlignment;

    /// <summary>
    /// Transforms reordered under fixAlignment; fix reverses this array in place and then moves
    /// each entry to the end of its parent.
    /// </summary>
    public Transform[] children;

    private void Start()
    {
        if (Target == null)
        {
            Target = GetComponent<Text>();
            // With no Text and no children there is nothing to fix; an object without a Text that
            // has children still runs fix for the reordering.
            if (Target == null && children.Length == 0)
            {
                Debug.LogError("target is null");
                return;
            }
        }
        fix();
    }

    public void fix()
    {
        if (Localize.GetProperties().rtl)
        {
            switch (fixMode)
            {
                case FixMode.fixFontSize:
                    if (Target != null)
                    {
                        Target.resizeTextMaxSize = rtlBestFitMaxSize;
                        // Both get the same value, so the cap applies with best fit on and the
                        // plain size applies with it off.
                        Target.fontSize = rtlBestFitMaxSize;
                    }
                    break;
                case FixMode.fixAlignment:
                    if (Target != null)
                    {
                        Target.alignment = rtlAlignemnt;
                    }
                    if (children == null)
                    {
                        break;
                    }
                    // Runs while 2j < Length, so for A,B,C,D it swaps 0↔3 and 1↔2; an odd count
                    // swaps the middle item with itself.
                    for (int j = 0; j < children.Length - j; j++)
                    {
                        Transform swapped = children[children.Length - j - 1];
                        children[children.Length - j - 1] = children[j];
                        children[j] = swapped;
                    }
                    {
                        // Moving each reversed item last leaves them at the end of their parent in
                        // reversed order, so A,B,C becomes C,B,A; a second call reverses the array
                        // back and restores A,B,C.
                        foreach (Transform obj in children)
                        {
                            obj.SetAsLastSibling();
                        }
                        break;
                    }
            }
        }
        if (fixMode == FixMode.fixTextAligunment && Target != null)
        {
            if (Localize.GetProperties().rtl)
            {
                Target.alignment = rtlAlignemnt;
            }
            else
            {
                Target.alignment = englishAlignment;
            }
        }
    }
}
