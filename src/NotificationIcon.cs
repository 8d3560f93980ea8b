using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A badge with a count, hidden while the count is zero
/// </summary>
public class NotificationIcon : MonoBehaviour
{
    public Text numberText;

    public void SetNumber(int number)
    {
        numberText.text = number.ToString();
        gameObject.SetActive(number > 0);
    }
}
