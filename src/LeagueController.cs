/*
 * Drives the league screen: init takes a CLeagueData, indexes its configured groups by id, then
 * fills the player's own group panel and rebuilds the leaderboard rows from that lookup.
 * processClick opens the screen and shows an intro dialog only the first time. leagueTimer is a
 * coroutine that refreshes the countdown each second and tells Menu when the league ends and again
 * when it expires. currentLeagueData and justFinished are per-instance state kept across these
 * calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using APIConnector;
using NDradaFen;
using EvvodexUnity.Models;
using UnityEngine;
using UnityEngine.UI;

public class LeagueController : MonoBehaviour
{
    public Image myLeagueIcon;
    public Image LeagueBanner;
    public Text myLeagueName;

    public Text myLeagueRank;
    public Text myLeagueSize;
    public Text myLeagueContribution;
    public Text[] myLeagueTopUsers;
    public Transform leaderboardContainer;
    public LeagueLeaderboardItem leaderboardItem;

    public Text leagueTimerTet;

    public CurrencyItem currency;
    private CLeagueData currentLeagueData;
    /// <summary>
    /// Set the first time the timer sees the league between end and expiry, so initLeagueButton
    /// runs once for that phase; nothing here resets it.
    /// </summary>
    private bool justFinished = false;
    public void processClick()
    {
        // A stored leagueStart of 0 means the intro has not been shown; it is set to 1 before the
        // dialog opens, so later clicks go straight to the screen.
        if (GCS.Common.Config.GetPref<int>("leagueStart", 0) == 0)
        {
            GCS.Common.Config.SetPref("leagueStart", 1);
            Menu.Instance.pushMenuOverlay(Menu.Instance.LeagueDialogueBox.gameObject);
            // The shared dialog's button may carry listeners added elsewhere; clearing them makes
            // it only close the dialog and open the league screen.
            Menu.Instance.LeagueDialogueBox.buttons[0].onClick.RemoveAllListeners();
            Menu.Instance.LeagueDialogueBox.buttons[0].onClick.AddListener(() => {
                Menu.Instance.popMenu(Menu.Instance.LeagueDialogueBox.gameObject);
                Menu.Instance.pushMenu(Menu.Instance.leagueController.gameObject);
            });

        }
        else
        {
            Menu.Instance.pushMenu(Menu.Instance.leagueController.gameObject);
        }

    }
    
    public void SetLeagueBanner(string name)
    {
        // yalda maps to banner 1; nowrooz and any other name use banner 0.
        switch (name)
        {
            case "yalda":
                LeagueBanner.sprite = ResourceManager.LoadLeagueBanner(1);
                break;
            case "nowrooz":
                LeagueBanner.sprite = ResourceManager.LoadLeagueBanner(0);
                break;
            default:
                LeagueBanner.sprite = ResourceManager.LoadLeagueBanner(0);
                break;
        }
    }

    internal void init(CLeagueData cLeagueData)
    {
        currentLeagueData = cLeagueData;
        // Maps group id to its config entry; a duplicate id keeps the last entry. Both fill
        // methods look up ids that must be present, or the indexer throws.
        Dictionary<int, CLeagueEntity.Groups> groups = new Dictionary<int, CLeagueEntity.Groups>();
        foreach (var group in cLeagueData.config.groups)
        {
            groups[group.id] = group;
        }
        initMyLeagueInfo(groups, cLeagueData);
        initLeagueLeaderoard(groups, cLeagueData);
    }

    private void initMyLeagueInfo(Dictionary<int, CLeagueEntity.Groups> d, CLeagueData cLeagueData)
    {
        myLeagueIcon.sprite = ResourceManager.LoadLeagueIcon(d[cLeagueData.yourGroupId].iconId);
        myLeagueName.text = d[cLeagueData.yourGroupId].name;

        // Rank is the position in cLeagueData.groups plus one, so that list's order is the
        // ranking; e.g. the player's group at index 2 shows rank 3.
        for (int i = 0; i < cLeagueData.groups.Count; i++)
        {
            if (cLeagueData.groups[i].id == cLeagueData.yourGroupId)
            {
                myLeagueRank.text = (i + 1)+"";
                myLeagueSize.text = cLeagueData.groups[i].size + "";
                myLeagueContribution.text = cLeagueData.yourStar + "";
                if(cLeagueData.bests != null)
                {
                    for (int j = 0; j < cLeagueData.bests.Count; j++)
                    {
                        myLeagueTopUsers[j].text = cLeagueData.bests[j];
                    }
                }
            }
        }
    }

    private void initLeagueLeaderoard(Dictionary<int, CLeagueEntity.Groups> d, CLeagueData cLeagueData)
    {
        // Unity defers Destroy to the end of the frame, so old rows can be removed while iterating
        // the container.
        foreach (Transform item in leaderboardContainer)
        {
            Destroy(item.gameObject);
        }
        for (int i = 0; i < cLeagueData.groups.Count; i++)
        {
            bool showButton = false;
            // The claim button shows only on the player's own row, after endDate, before
            // expiryDate and while the prize is unclaimed.
            if (cLeagueData.groups[i].id == cLeagueData.yourGroupId &&
                cLeagueData.config.endDate < ApiConnector.CurrentUtc && 
                cLeagueData.config.expiryDate > ApiConnector.CurrentUtc &&
                cLeagueData.state != CLeagueData.State.claimed)
            {
                showButton = true;
            }
            LeagueLeaderboardItem newItem = Instantiate(leaderboardItem, leaderboardContainer, false).GetComponent<LeagueLeaderboardItem>();
            newItem.set(i + 1, d[cLeagueData.groups[i].id].iconId, d[cLeagueData.groups[i].id].name, cLeagueData.groups[i].size, cLeagueData.groups[i].star, cLeagueData.groups[i].prize, showButton);
            if (cLeagueData.groups[i].id == cLeagueData.yourGroupId)
            {
                // Only the player's row gets a leagueId, which claimPrize sends, and a tint to set
                // it apart.
                newItem.leagueId = cLeagueData.yourGroupId+"";
                Image image= newItem.GetComponent<Image>();
                if (image != null)
                {
                    image.color = new Color(0.9140625f, 0.73046875f, 0.328125f, 0.515625f);
                }
            }
        }
    }

    public void openDescription()
    {
        Menu.Instance.LeagueDialogueBox.buttons[0].gameObject.SetActive(false);
        Menu.Instance.pushMenuOverlay(Menu.Instance.LeagueDialogueBox.gameObject);
    }

    public IEnumerator leagueTimer(CLeagueData league, Text menuLeagueTimerText)
    {

        while (true)
        {
            DateTime now = ApiConnector.CurrentUtc;
            if (league.config.endDate > now)
            {
                TimeSpan timeLeft = league.config.endDate - now;
                // Whole days show as a count, e.g. 2 days 3 hours gives "2 days"; under a day the
                // span uses the localized hh:mm:ss pattern, e.g. 03:00:00.
                string timeLeftString = (timeLeft.Days > 0) ?
                    (timeLeft.Days + " " + ((timeLeft.Days > 1) ? Localize.Get("days") : Localize.Get("day"))) :
                    timeLeft.ToString(Localize.Get(@"hh\:mm\:ss"));

                menuLeagueTimerText.text = Localize.Get("League ends in {0}", timeLeftString);
                leagueTimerTet.text = Localize.Get("League ends in {0}", timeLeftString);
            }
            else
            {
                if (league.config.expiryDate > now)
                {
                    if (!justFinished)
                    {
                        Menu.Instance.initLeagueButton();
                        justFinished = true;
                    }
                    menuLeagueTimerText.text = Localize.Get("League has ended");
                    leagueTimerTet.text = Localize.Get("League has ended");
                }
                else
                {
                    // After expiry the menu button is refreshed and the coroutine ends.
                    Menu.Instance.initLeagueButton();
                    break;
                }
            }

            yield return new WaitForSeconds(1);
        }
    }
}
