/*
 * Persistent component whose initialized flag gates the wrapper's price tags and queued purchases.
 */
using Newtonsoft.Json;
using UnityEngine.SceneManagement;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Extension;

public class AppStoreListener : MonoBehaviour {
	[HideInInspector] public bool initialized;
}
