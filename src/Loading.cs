/*
 * Starts client initialization from Awake and begins loading "initScene" in Start, without either
 * one awaiting the other.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class Loading : MonoBehaviour
{
    void Awake()
    {
        InitClient();
    }

    async void Start()
    {
        SceneManager.LoadSceneAsync("initScene");
    }

    private async void InitClient()
    {
        await EvvodexUnity.EvvodexClient.Instance.InitializeAsync();
    }
}
