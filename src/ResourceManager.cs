using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Loads the game's art and chat packs from Resources by id; art that is missing comes back blank
/// </summary>
public static class ResourceManager
{
    private static readonly Dictionary<int, GameObject> blankDice = new Dictionary<int, GameObject>();
    private static GameObject blankDiceHolder;

    private static Sprite loadSprite(string folder, int id)
    {
        return id < 0 ? null : Resources.Load<Sprite>(folder + "/" + id);
    }

    public static Sprite LoadBoard(int id) => loadSprite("Boards", id);
    public static Sprite LoadBoardCenter(int id) => loadSprite("BoardCenters", id);
    public static Sprite LoadShape(int id) => loadSprite("Shapes", id);
    public static Sprite LoadSigil(int id) => loadSprite("Sigils", id);
    public static Sprite LoadGem(int id) => loadSprite("Gems", id);
    public static Sprite LoadClanShape(int id) => loadSprite("ClanShapes", id);
    public static Sprite LoadClanSigil(int id) => loadSprite("ClanSigils", id);
    public static Sprite LoadClanGem(int id) => loadSprite("ClanGems", id);
    public static Sprite LoadCosmetics(int id) => loadSprite("Cosmetics", id);
    public static Sprite LoadLeagueIcon(int id) => loadSprite("LeagueIcons", id);
    public static Sprite LoadLeagueBanner(int id) => loadSprite("LeagueBanners", id);
    public static Sprite LoadTutorialSlide(int id) => loadSprite("TutorialSlides", id);
    public static Sprite LoadChatEmojy(int id) => loadSprite("ChatEmojis", id);

    /// <summary>
    /// The title of a chat pack, then its messages ("Sticker.N" for a sticker)
    /// </summary>
    public static List<string> LoadChatPackage(int id)
    {
        var asset = Resources.Load<TextAsset>("ChatPackages/" + id);
        return asset == null ? new List<string> { "" } : JsonConvert.DeserializeObject<List<string>>(asset.text);
    }

    /// <summary>
    /// The model of a die style; without its art, a blank model that still rolls
    /// </summary>
    public static GameObject LoadDie(int id)
    {
        var model = Resources.Load<GameObject>("Dice/" + id);
        if (model != null)
            return model;
        if (blankDice.TryGetValue(id, out model) && model != null)
            return model;

        if (blankDiceHolder == null)
        {
            blankDiceHolder = new GameObject("BlankDice");
            blankDiceHolder.SetActive(false);
            Object.DontDestroyOnLoad(blankDiceHolder);
        }
        model = new GameObject("Die" + id);
        model.transform.SetParent(blankDiceHolder.transform, false);
        model.AddComponent<MeshRenderer>();
        model.AddComponent<DieController>();
        blankDice[id] = model;
        return model;
    }
}
