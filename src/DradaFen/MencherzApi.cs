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
                if (_Instance == null)
                {
                    GameObject mainBackground = new GameObject("MencherzApi");
                    _Instance = mainBackground.AddComponent<MencherzApi>();

                    DontDestroyOnLoad(_Instance.gameObject);
                    Debug.Log("-----------------------------------------------------------------------------------");
                }

                return _Instance;
            }
        }
    }
}
