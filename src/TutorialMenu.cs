/*
 * Pages through a tutorial. currentPageIndex picks the active page, and setPage restyles the dots,
 * arrows and buttons, then restarts the animation for that page. Pages 1 to 4 each loop an endless
 * demo: a die roll, a draining timer with a gem spark, a roll-and-hit and a roll-and-win. setPage
 * stops all four stored coroutines before starting the new one, so at most one of them runs.
 * Enabling always restarts at page 0, and disabling pulses the menu's tutorial button if it is
 * visible.
 */
using Legacy;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TutorialMenu : MonoBehaviour
{
    public GameObject[] Pages;
    /// <summary>
    /// Indexed in parallel with Pages, so it needs at least as many entries.
    /// </summary>
    public RectTransform[] Dots;
    public Button NextButton, PrevButton, closeButton;
    public Image nextArrow, prevArrow;
    int currentPageIndex;

    //tutorial visual things:
    public DieController die;
    public DieController die2;
    public DieController die3;
    public Transform piece1;
    /// <summary>
    /// Stays null until the first loop of rollAndHit records the piece's start position; later
    /// loops reset the piece to it.
    /// </summary>
    private Vector2? piece1InitPos;
    public Transform piece2;
    public Transform winPiece;
    private Vector2? winPiece1InitPos;
    public Transform winLoc;
    public Image timer;
    public GameObject gem;
    public ParticleSystem gemSparkEffect;
    /// <summary>
    /// Indexed by page number, so pages 0 to 4 need at least five slides.
    /// </summary>
    public Image[] slides;

    Coroutine dieRoutine;
    Coroutine timerRoutine;
    Coroutine hitRoutine;
    Coroutine winRoutine;

    public void OnEnable()
    {
        currentPageIndex = 0;
        setPage();
    }

    private void OnDisable()
    {
        if(Menu.Instance.TutorialButton.activeInHierarchy)
            Menu.Instance.bloomEffect(Menu.Instance.TutorialButton);
    }

    void setPage()
    {
        for(int i = 0; i < Pages.Length; i++)
        {
            Pages[i].SetActive(i == currentPageIndex);
            Dots[i].GetComponent<Image>().color = i == currentPageIndex ? Color.white : Color.gray;
            // The current page's dot is 80 units square and white; the others are 60 and grey.
            Dots[i].sizeDelta = Vector2.one * ((i == currentPageIndex) ? 80 : 60);
        }

        // Page bounds come only from these interactable flags, since NextPage and PrevPage change
        // the index unchecked. Reaching the last page also pulses the close button.
        NextButton.interactable = currentPageIndex < Pages.Length - 1;
        if (currentPageIndex >= Pages.Length - 1)
            Menu.Instance.bloomEffect(closeButton.gameObject, 0.5f);
        PrevButton.interactable = currentPageIndex > 0;

        // The dimmed colour for an arrow at either end of the pages has its alpha forced to 0.5.
        Color c = ColorSetter.CodeToColor("C8C8C880");
        c.a = .5f;
        if (currentPageIndex >= Pages.Length - 1)
            nextArrow.color= c;
        else
            nextArrow.color= Color.white;

        if(currentPageIndex <=0)
            prevArrow.color=c;
        else
            prevArrow.color = Color.white;

        //logic
        if(dieRoutine !=null)
            StopCoroutine(dieRoutine);

        if(timerRoutine != null)
            StopCoroutine(timerRoutine);

        if(hitRoutine !=null)
            StopCoroutine(hitRoutine);

        if(winRoutine !=null)
            StopCoroutine(winRoutine);

        // Pages 0 and 2 load slide 0 and pages 1, 3 and 4 load slide 1. Any page past 4 starts no
        // demo.
        switch (currentPageIndex)
        {
            case 0:
                slides[currentPageIndex].sprite=ResourceManager.LoadTutorialSlide(0);
                break;

            case 1:
                slides[currentPageIndex].sprite=ResourceManager.LoadTutorialSlide(1);
                dieRoutine=StartCoroutine(rollDie());
                break;

            case 2:
                slides[currentPageIndex].sprite=ResourceManager.LoadTutorialSlide(0);
                timerRoutine=StartCoroutine(startTimer());
                break;

            case 3:
                slides[currentPageIndex].sprite=ResourceManager.LoadTutorialSlide(1);
                hitRoutine=StartCoroutine(rollAndHit());
                break;

            case 4:
                slides[currentPageIndex].sprite=ResourceManager.LoadTutorialSlide(1);
                winRoutine = StartCoroutine(win());
                break;
        }
    }

    public void NextPage()
    {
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
        Menu.Instance.popMenu(gameObject);
    }

    /// <summary>
    /// Each 3 s cycle starts a roll, shows a 6 after 1 s and holds it for 2 s.
    /// </summary>
    IEnumerator rollDie()
    {
        while(true)
        {
            die.startRoll();
            yield return new WaitForSeconds(1);
            die.setRollValue(6);
            yield return new WaitForSeconds(2);
        }
    }

    IEnumerator startTimer()
    {
        while(true)
        {
            gem.SetActive(true);
            gemSparkEffect.gameObject.SetActive(false);
            // The fill drains across 145 frames, from 1.0 at i = 0 down to 1/145 at i = 144, at
            // whatever the frame rate is.
            int frames = 145;
            for(int i = 0; i < frames; i++)
            {
                timer.fillAmount = (float)(frames - i) / frames;
                yield return new WaitForEndOfFrame();
            }

            // When the timer runs out, the gem is swapped for its spark effect for 1 s before the
            // loop restores it.
            gem.SetActive(false);
            gemSparkEffect.gameObject.SetActive(true);
            gemSparkEffect.Play();
            
            yield return new WaitForSeconds(1);
        }
    }

    IEnumerator rollAndHit()
    {
        while (true)
        {
            // On the first pass the start position is saved; later passes move the piece back to
            // it before replaying.
            if (piece1InitPos != null)
            {
                piece1.position=piece1InitPos.Value;
            }
            else
            {
                piece1InitPos = piece1.position;
            }
            yield return new WaitForSeconds(.5f);
            die2.startRoll();
            yield return new WaitForSeconds(.5f);
            die2.setRollValue(1);
            yield return new WaitForSeconds(1);
            // Waits for the 0.5 s move of piece1 onto piece2, making one cycle about 3.5 s.
            yield return StartCoroutine(Utils.MoveItem(piece1, piece2.position, .5f));
            yield return new WaitForSeconds(1);
            
        }
    }
    
    
    /// <summary>
    /// Same cycle as rollAndHit, using die3 and winPiece, which moves onto winLoc.
    /// </summary>
    IEnumerator win()
    {
        while (true)
        {
            if (winPiece1InitPos != null)
            {
                winPiece.position=winPiece1InitPos.Value;
            }
            else
            {
                winPiece1InitPos = winPiece.position;
            }
            yield return new WaitForSeconds(.5f);
            die3.startRoll();
            yield return new WaitForSeconds(.5f);
            die3.setRollValue(1);
            yield return new WaitForSeconds(1);
            yield return StartCoroutine(Utils.MoveItem(winPiece, winLoc.position, .5f));
            yield return new WaitForSeconds(1);
            
        }
    }
}
