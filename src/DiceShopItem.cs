/*
 * A scrolling shop card showing one die's 3D model, its localized name and its price. init loads
 * the die model into the card, and every frame Update hides the model near the top or bottom of
 * the shop's viewport and shrinks it as it nears those edges. updateVisual chooses the selected or
 * normal card and the buy or equip button from the profile. buy confirms, purchases and equips;
 * EquipDie makes this card the ShopManager's current die and redraws both cards. Only one card at
 * a time plays the showcase roll, tracked in shopManager.animatedDice.
 */
using UnityEngine;
using UnityEngine.UI;
using APIConnector;
public class DiceShopItem : MonoBehaviour
{
    public GameObject normalCard, selectedCard;
    public Text infoText;
    public Text buttonPrice;
    public GameObject button;
    public GameObject equipButton;

    public Transform dieContainer;
    /// <summary>
    /// The die's controller, null until init runs; Update does nothing before then.
    /// </summary>
    DieController dieModel;
    /// <summary>
    /// Whether this card's die is playing its showcase roll.
    /// </summary>
    bool activated;

    int id;

    /// <summary>
    /// Model scale after init triples it. Update scales up to this value, and toggleActive accepts
    /// taps only at this size.
    /// </summary>
    Vector3 initScale;

    /// <summary>
    /// Names indexed by die id, one list per language; getName picks the list by the current
    /// language.
    /// </summary>
    string[] dieNamesFarsi = new string[]{
        "کلاسیک",
        "مکعب طلایی",
        "دارک سول",
        "کبالت",
        "رُزین",
        "آذرخش",
        "آیوار",
        "ناردون",
        "دراکولا",
        "کوارتز",
        "گالاردو",
        "اونیکس",
        "لاوا",
        "آگرین",
        "روهینا",
        "سکویا",
        "زمرد",
        "لومینا",
        "لگو",
        "آنتیک",
        "ماتیک",
        "ولکایری",
        "شوالیه",
        "برنزین",
        "آبنبات",
        "تبرزین",
        "کریستال",
        "کولاک",
        "هندوانه",
        "گلبرگ",
        "گوهر",
        "دکمه",
        "گودا",
        "روبیک",
        "جمجمه",
        "باکس",
        "طلا",
        "نقره",
        "برنز"
    };
    string[] dieNamesEnglish = new string[]{
        "Classic",
        "Golden cube",
        "Dark soul",
        "Cobalt",
        "Rosin",
        "Firebolt",
        "Ivar",
        "Nardon",
        "Dracula",
        "Quartz",
        "Gallardo",
        "Onyx",
        "Lava",
        "Agrin",
        "Rohina",
        "Sequoia",
        "Emerald",
        "Lumina",
        "Lego",
        "Antique",
        "Matique",
        "Valkyrie",
        "Cavalier",
        "Bronze",
        "Candy",
        "Halberd",
        "Crystal",
        "Blizzard",
        "Watermelon",
        "Rose Petal",
        "Jewl",
        "Button",
        "Gouda",
        "Rubik",
        "Skull",
        "Box",
        "Gold",
        "Silver",
        "Bronze"
    };


    private void Update()
    {
        if(dieModel == null)
        {
            return;
        }
        // Viewport bounds converted from local rect corners to world space, so they can be
        // compared with the model's world position.
        Vector3 max = viewPort.rect.max;
        Vector3 min = viewPort.rect.min;
        max = viewPort.localToWorldMatrix.MultiplyPoint3x4(max);
        min = viewPort.localToWorldMatrix.MultiplyPoint3x4(min);

        // Inner limits sit 0.5 world units inside each edge. Beyond them the model hides; within
        // them it scales by its distance to the nearer limit divided by 0.5, e.g. 0.25 away gives
        // half of initScale. Lerp clamps, so anything farther in is full size.
        var max2 = max.y - 0.5f;
        var min2 = min.y + 0.5f;
        if(dieModel.transform.position.y > max2 || dieModel.transform.position.y < min2)
        {
            dieModel.gameObject.SetActive(false);
        }
        else
        {
            dieModel.gameObject.SetActive(true);
            float dist = Mathf.Min(max2 - dieModel.transform.position.y, dieModel.transform.position.y - min2);
            dieModel.transform.localScale = Vector3.Lerp(Vector3.zero, initScale, dist / 0.5f);
        }
    }

    int CountCornersVisibleFrom(RectTransform rectTransform)
    {
        Rect screenBounds = new Rect(0f, 0f, Screen.width, Screen.height);
        Vector3[] objectCorners = new Vector3[4];
        rectTransform.GetWorldCorners(objectCorners);

        int visibleCorners = 0;
        for (var i = 0; i < objectCorners.Length; i++)
        {
            Vector3 tempScreenSpaceCorner = Camera.main.WorldToScreenPoint(objectCorners[i]);
            if (screenBounds.Contains(tempScreenSpaceCorner))
            {
                visibleCorners++;
            }
        }
        return visibleCorners;
    }



    /// <summary>
    /// Ids past the end of a list show its last name, e.g. with 39 names, id 50 shows the name at
    /// index 38.
    /// </summary>
    public string getName(int id)
    {
        return Localize.CurrentLanguage == Localize.Language.persian
            ? dieNamesFarsi[id >= dieNamesFarsi.Length ? dieNamesFarsi.Length - 1 : id]
            : dieNamesEnglish[id >= dieNamesEnglish.Length ? dieNamesEnglish.Length - 1 : id];
    }
    [HideInInspector]
    public ShopManager shopManager;
    RectTransform viewPort;

    public void init(int id, int price, ShopManager s)
    {
        GameObject model = Instantiate(ResourceManager.LoadDie(id));
        this.id = id;
        string priceText = price.ToString();
        if (this.id == 26)
        {
            model.GetComponent<MeshRenderer>().sortingLayerName = "UI";
        }
        // Particle renderers go on the UI sorting layer, and particles simulate in local space so
        // the effects follow the model as the list scrolls.
        ParticleSystemRenderer[] meshes = model.GetComponentsInChildren<ParticleSystemRenderer>();
        ParticleSystem[] sys = model.GetComponentsInChildren<ParticleSystem>();
        foreach (ParticleSystemRenderer mesh in meshes)
        {
            mesh.sortingLayerName = "UI";
        }
        foreach (ParticleSystem s2 in sys)
        {
            ParticleSystem.MainModule mainModule = s2.main;
            mainModule.simulationSpace = ParticleSystemSimulationSpace.Local;
        }
        buttonPrice.text = priceText;
        // Parented keeping its world transform, then recentred in the container and tripled in
        // size; that scale becomes initScale.
        model.transform.SetParent(dieContainer, true);
        model.transform.localPosition = new Vector3(0f, 0f, 0f);
        model.transform.localScale *= 3;
        initScale = model.transform.localScale;
        dieModel = model.GetComponent<DieController>();
        dieModel.ignoreTargetScale = true;
        shopManager = s;
        infoText.text = getName(id);
        viewPort = shopManager.diceShopViewPort;
        updateVisual();
        // Starts hidden, and the next Update shows it once it lies inside the viewport limits.
        dieModel.gameObject.SetActive(false);
    }
    async void updateVisual()
    {
        if (this == shopManager.currentDice)
        {
            selectedCard.SetActive(true);
            normalCard.SetActive(false);
        }
        else
        {
            selectedCard.SetActive(false);
            normalCard.SetActive(true);
        }
        // When the profile's equipped die is this one but it is not owned, the purchase is sent
        // before the buttons are chosen.
        if (!APIConnector.UserProfile.instance.HasDie(id) && APIConnector.UserProfile.instance.die == id)
        {
            await APIConnector.ApiConnector.Instance.BuyDie(id);
        }
        // Owned dice hide the buy button and show equip unless this is already the current die;
        // unowned dice show only buy.
        if (APIConnector.UserProfile.instance.HasDie(id))
        {
            button.SetActive(false);
            equipButton.SetActive(shopManager.currentDice != this);
        }
        else
        {
            button.SetActive(true);
            equipButton.SetActive(false);
        }
    }
    public void toggleActive()
    {
        // Taps are ignored while the model is shrunk near a viewport edge.
        if(dieModel.transform.localScale.sqrMagnitude < initScale.sqrMagnitude)
        {
            return;
        }
        if (activated)
        {
            setAcitve(false);
        }
        else
        {
            setAcitve(true);
        }
    }
    public void setAcitve(bool active)
    {
        if (active)
        {
            // Stops the previously animated card first, so only one die rolls at a time.
            if (shopManager.animatedDice != null)
            {
                shopManager.animatedDice.setAcitve(false);
            }
            shopManager.animatedDice = this;
            dieModel.showCaseRoll();
        }
        else
        {
            dieModel.showCaseRoll(false);
            shopManager.animatedDice = null;
        }
        activated = active;
    }
    public void buy()
    {
        Catalog.Die die = Catalog.Die.GetById(id);
        // Checks against the catalog price before confirming, and shows the not-enough-coins
        // pop-up instead of the dialog when coins are short.
        if (UserProfile.instance.coins < die.price)
        {
            Menu.Instance.showNotEnoughCoin(true);
        }
        else
        {
            Dialog.OpenDefaultYesNo(Localize.Get("Do you want to buy this dice?"), async delegate ()
            {
                Debug.Log("Im Here");
                await ApiConnector.Instance.BuyDie(id);
                // The counter animates from balance plus price down to the balance, then the new
                // die is equipped.
                shopManager.currency.AnimateChange(UserProfile.instance.coins + die.price, UserProfile.instance.coins, null);
                EquipDie();
            }, null);
        }
    }
    public void EquipDie()
    {
        ApiConnector.Instance.EquipDie(id);
        // lastDice is used without a null check, so shopManager.currentDice must already be set.
        var lastDice = shopManager.currentDice;
        shopManager.currentDice = this;
        updateVisual();
        lastDice.updateVisual();
    }

}
