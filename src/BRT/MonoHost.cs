using UnityEngine;

namespace BRT
{
    public class MonoHost : MonoBehaviour
    {
        public void Init()
        {
            DontDestroyOnLoad(gameObject);
        }

        public void Destroy()
        {
            Object.Destroy(gameObject);
        }
    }
}
