/*
 * Loads a random clip from the list into the audio source and hands the source back, without
 * playing it.
 */
using UnityEngine;

public class SFXSource : MonoBehaviour
{
    public AudioSource audioSource;
    public AudioClip[] audioClips;

    public AudioSource GetSourceRandomed()
    {
        if (audioClips != null && audioClips.Length > 0)
        {
            // Range with int arguments excludes the upper bound, so any index from 0 to Length-1
            // can be chosen. With an empty or null list, the current clip stays.
            audioSource.clip = audioClips[UnityEngine.Random.Range(0, audioClips.Length)];
        }

        return audioSource;
    }
}
