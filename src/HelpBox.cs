/*
 * Shows a given page or hides this panel.
 */
using DG.Tweening;
using UnityEngine;

public class HelpBox : MonoBehaviour
{
    public void Show(GameObject page) {
        page.SetActive(true);
    }

    /// <summary>
    /// Deactivates this panel's object, not the page passed to Show.
    /// </summary>
    public void Hide() {
        this.gameObject.SetActive(false);
    }

   
}
