/*
 * A bare MonoBehaviour that hosts coroutines; Init keeps its object across scene loads, and
 * Destroy removes the whole GameObject.
 */
using UnityEngine;

namespace BRT
{
    public class MonoHost : MonoBehaviour
    {
        public static MonoHost GetNew(string name)
        {
            return new GameObject(name).AddComponent<MonoHost>();
        }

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
