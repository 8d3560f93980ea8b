/*
 * Holds references to a message, an icon and three buttons, the third with text, price and two
 * images.
 */
using UnityEngine;
using UnityEngine.UI;

public class DialogueBox : MonoBehaviour
{
    public Text message;
    public Button b1, b2, b3;
    public Text b3Text, b3Price;
    public Image b3Gold, b3Money;
    public Image icon;
}
