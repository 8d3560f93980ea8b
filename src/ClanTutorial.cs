using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Paged tutorial panel: Pages and Dots are parallel arrays indexed together, so Dots needs at
/// least as many entries as Pages.
/// </summary>
public class ClanTutorial : MonoBehaviour
{
    public GameObject[] Pages;
    public RectTransform[] Dots;

    public Button NextButton;
    public Button PrevButton;
    public Button closeButton;
    public Button innerCloseButton;

    public Image nextArrow;
    public Image prevArrow;
    
    [Header("Page2")]
    public Animator Page2Animator;
    public PersianText Page2TimerText;
    [Header("Page3")]
    public PersianText PageThreeTopText;
    public PersianText PageThreeTeammateName;
    public PieceStyler PageThreeTeammatePiece;
    public GameObject PageThreecancelMMButton;
    public GameObject PageThreeEmptyLogo;
    [Header("Page4")]
    public PersianText PageFourTopText;
    public GameObject PageFourSoloButton;

    /// <summary>
    /// The looping page animation currently running, kept so setPage can stop it before starting
    /// another.
    /// </summary>
    Coroutine currentAnim;

    int currentPageIndex;

    public void OnEnable()
    {
        // Every time the panel is shown it restarts at the first page, including after EndTutorial
        // hid it.
        currentPageIndex = 0;
        setPage();
    }

    void setPage()
    {
        // Only the current page is active; its dot turns white at 80 units square while the others
        // stay gray at 60.
        for (int i = 0; i < Pages.Length; i++)
        {
            Pages[i].SetActive(i == currentPageIndex);
            Dots[i].GetComponent<Image>().color = i == currentPageIndex ? Color.white : Color.gray;
            Dots[i].sizeDelta = Vector2.one * (i == currentPageIndex ? 80 : 60);
        }

        // On the last page Next is swapped for the inner close button.
        if (currentPageIndex < Pages.Length - 1)
        {
            NextButton.gameObject.SetActive(true);
            innerCloseButton.gameObject.SetActive(false);
        }
        else
        {
            NextButton.gameObject.SetActive(false);
            innerCloseButton.gameObject.SetActive(true);
        }

        // Stopping first keeps two page loops from writing to the panel together when the page
        // changes.
        if (currentAnim != null)
        {
            StopCoroutine(currentAnim);
        }

        // Page 0 has no case, so it runs no animation after the stop above.
        switch (currentPageIndex)
        {
            case 1:
                currentAnim = StartCoroutine(Page2Animation());
                break;
            case 2:
                currentAnim = StartCoroutine(Page3Animation());
                break;
            case 3:
                currentAnim = StartCoroutine(Page4Animation());
                break;
        }
        
        if (currentPageIndex >= Pages.Length - 1)
        {
            Menu.Instance.bloomEffect(closeButton.gameObject, 0.5f);
        }

        PrevButton.interactable = currentPageIndex > 0;

        var dis = ColorSetter.CodeToColor("C8C8C880");
        // The alpha parsed from the code is replaced, so the dimmed arrow colour is always half
        // transparent.
        dis.a = 0.5f;
        if (currentPageIndex >= Pages.Length - 1)
        {
            nextArrow.color = dis;
        }
        else
        {
            nextArrow.color = Color.white;
        }
        
        if (currentPageIndex <= 0)
        {
            prevArrow.color = dis;
        }
        else
        {
            prevArrow.color = Color.white;
        }
    }

    IEnumerator Page2Animation()
    {
        // Restarts the "Page2" state on layer 0 from its beginning on each loop.
        Page2Animator.Play("Page2", 0, 0);

        yield return new WaitForSeconds(1.5f);

        // The target is computed afresh each loop, and the label shows the remaining time to it,
        // so every pass starts near 08:00:00 and counts down for about three seconds.
        DateTime next = DateTime.Now.AddHours(8);

        Coroutine cor = StartCoroutine(Utils.DoOverUnscaledTime((float)(next - DateTime.Now).TotalSeconds,
            f =>
            {
                Page2TimerText.text = Localize.Get("Clan Game - Next Ticket {0}",
                    Localize.Get((next - DateTime.Now).ToString(Localize.Get(@"hh\:mm\:ss"))));
            }));

        yield return new WaitForSeconds(3f);

        // The countdown is stopped before the restart so loops do not stack label writers.
        StopCoroutine(cor);

        // Storing the new loop in currentAnim lets setPage stop the latest iteration.
        currentAnim = StartCoroutine(Page2Animation());
    }

    IEnumerator Page3Animation()
    {
        PageThreecancelMMButton.gameObject.SetActive(true);
        PageThreeEmptyLogo.gameObject.SetActive(true);
        PageThreeTeammatePiece.gameObject.SetActive(false);
        // Spins the empty logo in endless relative 360-degree turns; DOKill below stops the spin
        // before the logo is hidden.
        PageThreeEmptyLogo.transform.DORotate(new Vector3(0, 0, 360), 5, RotateMode.FastBeyond360).SetRelative(true).SetEase(Ease.Linear)
            .SetLoops(-1);
        
        Coroutine TopTextCor = StartCoroutine(Utils.DoOverUnscaledTime(10f,
            f =>
            {
                // With f starting at 0 the label reads 10; floor(10 - 10f) drops by one for each
                // tenth that f rises.
                PageThreeTopText.text = Localize.Get("Looking For Teammate {0}", Mathf.FloorToInt(10 - 10 * f));
            }));

        yield return new WaitForSeconds(3);
        StopCoroutine(TopTextCor);
        
        PageThreeEmptyLogo.transform.DOKill();
        PageThreeEmptyLogo.gameObject.SetActive(false);
        
        TopTextCor = StartCoroutine(Utils.DoOverUnscaledTime(10f,
            f =>
            {
                PageThreeTopText.text = Localize.Get("Looking for opponents {0}", Mathf.FloorToInt(10 - 10 * f));
            }));
        
        // Second phase: the teammate piece and name take the empty logo's place, the cancel button
        // disappears, and the label moves on to counting for opponents.
        PageThreeTeammatePiece.setStyle(0,0,0,0,false);
        PageThreeTeammatePiece.gameObject.SetActive(true);
        PageThreeTeammateName.text = "PLAYER42";
        
        PageThreecancelMMButton.gameObject.SetActive(false);
        
        yield return new WaitForSeconds(3);
        StopCoroutine(TopTextCor);

        // After this final text and a two-second pause the whole sequence starts over.
        PageThreeTopText.text = Localize.Get("Opponent found");
        
        yield return new WaitForSeconds(2);
        currentAnim = StartCoroutine(Page3Animation());
    }

    IEnumerator Page4Animation()
    {
        Coroutine TopTextCor = StartCoroutine(Utils.DoOverUnscaledTime(35f,
            f =>
            {
                // Starts at 35; floor(35 - 35f) drops by one for each 1/35 rise in f.
                PageFourTopText.text = Localize.Get("Looking For Teammate {0}", Mathf.FloorToInt(35 - 35 * f));
            }));
        
        yield return new WaitForSeconds(5);
        // The solo button shows only during the second five-second wait and is hidden again before
        // the loop restarts.
        PageFourSoloButton.gameObject.SetActive(true);
        yield return new WaitForSeconds(5);
        
        StopCoroutine(TopTextCor);
        PageFourSoloButton.SetActive(false);
        currentAnim = StartCoroutine(Page4Animation());
    }

    public void NextPage()
    {
        // No bounds check here; staying within 0..Pages.Length-1 depends on setPage hiding Next on
        // the last page and disabling Prev on the first.
        currentPageIndex++;
        setPage();
    }

    public void PrevPage()
    {
        currentPageIndex--;
        setPage();
    }

    public void EndTutorial()
    {
        gameObject.SetActive(false);
    }
}
