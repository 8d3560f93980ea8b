/*
 * Lazily creates one MencherzApi component on its own GameObject, kept across scene loads, and
 * hands it out through Instance.
 */
using APIConnector;
using UnityEngine;

namespace DradaFen
{
    class MencherzApi : MonoBehaviour
    {
        public static MencherzApi _Instance;

        public static MencherzApi Instance
        {
            get
            {
                // Unity's overloaded == also treats a destroyed component as null, so a new object
                // is built if the old one was destroyed.
                if (_Instance == null)
                {
                    GameObject apiObject = new GameObject("MencherzApi");
                    _Instance = apiObject.AddComponent<MencherzApi>();

                    DontDestroyOnLoad(_Instance.gameObject);
                    Debug.Log("-----------------------------------------------------------------------------------");
                }

                return _Instance;
            }
        }
    }
}
