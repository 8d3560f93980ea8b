/*
 * Only exposes a text label for a header and has no behavior of its own.
 */
using UnityEngine;

public class ClanSearchResultHeader : MonoBehaviour
{
    public PersianText HeaderText;
}
