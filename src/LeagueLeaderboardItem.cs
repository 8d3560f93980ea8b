/*
 * Fills one leaderboard row: set writes rank, icon, title, player count, stars and prize, and can
 * show a pulsing claim button. claimPrize sends leagueId to the server and, on success, animates
 * the coin change and rebuilds the league screen.
 */
using NDradaFen;
using APIConnector;
using UnityEngine;
using UnityEngine.UI;

public class LeagueLeaderboardItem : MonoBehaviour
{
	public Text Rank;
	public Image Icon;
	public Text Title;
	public Text NumberOfPlayers;
	public Text Wins;
	public Text Prize;
    public GameObject claimButton;
    public string leagueId;
    
    public void set(int rank, int icon, string title, int numberOfPlayers, int wins,int prize, bool showButton=false)
    {
        Rank.text = rank+"";
        Icon.sprite = ResourceManager.LoadLeagueIcon(icon);
        Title.text = title;
        NumberOfPlayers.text = numberOfPlayers+" "+Localize.Get("Players");
        Wins.text = wins+"";
        Prize.text = prize+"";
        if (showButton)
        {
            claimButton.SetActive(true);
            
            // The bloom coroutine runs on this row, so it stops when the row is destroyed.
            StartCoroutine(Menu.Instance.bloomRepeatedly(claimButton, 2f));
        }
        else
        {
            claimButton.SetActive(false);
        }
    }

    public void claimPrize()
    {
        OverlayCanvas.setLoading(true);
        print("claiming prize for "+leagueId);
        // Currency display updates are held off during the request; the error path releases the
        // lock here.
        Menu.Instance.leagueController.currency.lockUpdate = true;
        EVVODEXApiConnector.Instance.claimCLeagueData(leagueId, (err, res) =>
        {
            OverlayCanvas.setLoading(false);
            if (err != null)
            {
                Menu.Instance.leagueController.currency.lockUpdate = false;
                Dialog.Open(Dialog.GetTextElement(err + ""), Dialog.GetButtonElement(Localize.Get("OK"), null, true));
            }
            else
            {
                
                
                Dialog.Open(Dialog.GetTextElement(res.txt+""), Dialog.GetButtonElement(Localize.Get("OK"), () =>
                {
                    // The prize is read back from this row's text, written from an int in set, so
                    // coins animate from coins minus prize up to coins.
                    Menu.Instance.leagueController.currency.AnimateChange(UserProfile.instance.coins - int.Parse(Prize.text) , UserProfile.instance.coins);
                }, true));
                
                if (res.league != null)
                {
                    Menu.Instance.leagueController.init(res.league);
                }
            }
        });
        
        
    }
}
