/*
 * JSON-mapped board layouts. LoadAll deserializes the list of GameMap entries from the Resources
 * text asset named maps. Each GameMap holds MapItem entries with start and end values.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace APIConnector
{
    [System.Serializable]
    public class GameMap
    {
        public List<MapItem> items;
        public int texture;
        public int end;

        public static List<GameMap> LoadAll()
        {            
            // Requires a TextAsset named maps under a Resources folder; without it, asset is null.
            var asset = Resources.Load("maps") as TextAsset;
            return JsonConvert.DeserializeObject<List<GameMap>>(asset.text);
        }

        public override string ToString()
        {
            return "[GameMap]: " +JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    } // class GameMap

    [System.Serializable]
    public class MapItem
    {
        public int itemType;
        public int start;
        public int end;
        public int type;
        public int flip;

        public bool isSnake
        {
            get
            {
                // Only itemType 1 counts as a snake.
                return itemType == 1;
            }
        }

        public override string ToString()
        {
            return "[MapItem]: " + JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    } // class MapItem
} // namespace APIConnector
