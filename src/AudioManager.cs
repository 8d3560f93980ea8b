/*
 * Plays the game's sound effects and menu music through static methods that reach one instance
 * kept alive across scenes. Each effect takes a source from its SFXSource and goes through
 * playAudio or stopAudio. Those two skip sources that are missing, have no clip or are already in
 * the wanted state, and they can ramp volume over fadeTime. Music runs as a named playlist
 * coroutine. playlists holds the names that should keep looping and playlistsPlaying holds those
 * whose coroutine is still alive, so a stop followed by a restart is ordered by these two lists.
 */
using UnityEngine;
using UnityEngine.Audio;
using System;
using System.Collections;
using System.Collections.Generic;

public class AudioManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, or found lazily by Instance if a static call comes first.
    /// </summary>
    private static AudioManager instance;

    [Header("Snapshots")]
    public AudioMixerSnapshot normalSnapshot;
    public AudioMixerSnapshot muteSnapshot;

    [Header("SFX")]
    public SFXSource click;
    public SFXSource dieClick;
    public SFXSource dieRoll;
    public SFXSource hit;
    public SFXSource loseGem;
    public SFXSource wheel;
    public SFXSource notification;
    public SFXSource buyCoin;
    public SFXSource MenuTransition;
    public SFXSource OpenDoors;
    public SFXSource CloseDoors;
    public SFXSource dieFlip;
    public SFXSource movement;
    public SFXSource WOFPrize;
    public SFXSource winGame;
    public SFXSource loseGame;
    public SFXSource fireDie;

    [Header("Musics")]
    public AudioSource menuMusic;

    /// <summary>
    /// Seconds for every fade and crossfade, and how long before a track's end the next crossfade
    /// begins.
    /// </summary>
    const float fadeTime = 1f;

    /// <summary>
    /// Sources with a fade in progress; a new faded call on the same source waits until it leaves
    /// this list, so two ramps don't drive one volume at once.
    /// </summary>
    private List<AudioSource> fadingSources = new List<AudioSource>();

    //-----------------------------------------------------
    //
	//	Publics members properties
	//
	//-----------------------------------------------------       
    public static AudioManager Instance
    {
        get
        {
            // Falls back to a scene search when a static method runs before Awake; stays null if
            // no AudioManager exists, which the static methods check before doing anything.
            if (instance == null)
            {
                instance = FindObjectOfType(typeof(AudioManager)) as AudioManager;
            }
            return instance;
        }
    }

	//-----------------------------------------------------
    //
	//	Unity Mono
	//
	//-----------------------------------------------------
	void Awake()
    {
        // Keeps the manager and its sources alive across scene loads, so music and the fade lists
        // persist.
        DontDestroyOnLoad(this.gameObject);
        instance = this;

        // Starts the door-closing source just before its clip's midpoint, e.g. sample 22049 of
        // 44100; with pitch -1 it plays backward from there.
        Instance.CloseDoors.GetSourceRandomed().timeSamples = (Instance.CloseDoors.GetSourceRandomed().clip.samples / 2) - 1;
        Instance.CloseDoors.GetSourceRandomed().pitch = -1f;
        
    }

	//-----------------------------------------------------
    //
	//	Publics members methods
	//
	//-----------------------------------------------------
    public static void SetMute(bool state)
    {
        if (Instance == null) return;

        // Muting blends mixer snapshots over 0.5 s rather than stopping sources, so sounds keep
        // their playback position.
        if (state)
        {
            Instance.muteSnapshot.TransitionTo(.5f);
            return;
        }

        Instance.normalSnapshot.TransitionTo(.5f);
    }

    public static void Init()
    {
        // Applies the saved mute setting; it does nothing if no instance exists yet.
        SetMute(Legacy.Config.isMute);
    }

    private void playAudio(AudioSource source, bool fade = false)
    {
        //	prevents any errors
        if (source == null
         || source.clip == null || source.isPlaying)
        {
            // A source already playing is left alone rather than restarted, so rapid repeats of
            // one effect don't cut it off.
            return;
        }

        if (fade)
        {
            // The fade waits until no other fade holds this source, then records its volume as the
            // target and ramps up from silence.
            StartCoroutine(Utils.DoAfterCondition(() =>
            {

                fadingSources.Add(source);
                float vol = source.volume;
                source.volume = 0f;
                source.Play();

                StartCoroutine(Utils.DoOverTime(fadeTime,
                (float dt) =>
                {
                    // Mathf.Lerp clamps dt to 0..1; e.g. with vol 0.8, dt 0.5 gives 0.4.
                    source.volume = Mathf.Lerp(0f, vol, dt);
                }
                ,
                () =>
                {
                    // Sets the exact target volume and frees the source for the next waiting fade.
                    source.volume = vol;
                    fadingSources.Remove(source);
                },
                false));

            }, () =>
            {
                return !fadingSources.Contains(source);
            }));

            return;
        }

        source.Play();
    }

    /// <summary>
    /// Fades out by default, unlike playAudio; the original volume is restored after Stop so the
    /// next play is not silent.
    /// </summary>
    private void stopAudio(AudioSource source, bool fade = true)
    {
        //	prevents any errors
        if (source == null
         || source.clip == null
         || !source.isPlaying)
        {
            return;
        }

        if (fade)
        {
            StartCoroutine(Utils.DoAfterCondition(() =>
            {

                fadingSources.Add(source);
                // The volume at fade start is both the ramp origin and the value restored after
                // stopping.
                float vol = source.volume;

                StartCoroutine(Utils.DoOverTime(fadeTime,
                (float dt) =>
                {
                    source.volume = Mathf.Lerp(vol, 0f, dt);
                }
                ,
                () =>
                {
                    source.Stop();
                    source.volume = vol;
                    fadingSources.Remove(source);
                },
                false));
            }
            , () =>
            {
                return !fadingSources.Contains(source);
            }));

            return;
        }

        source.Stop();
    }

	//-----------------------------------------------------
    //
	//	Privates members methods
	//
	//-----------------------------------------------------       
    private IEnumerator doCrossFade(AudioSource sourceOut, AudioSource sourceIn)
    {
        // Either side may be null: a null sourceIn only fades sourceOut out, as at the end of
        // playList, and a null sourceOut only fades sourceIn in. Each side's current volume is
        // saved as its ramp endpoint.
        float volIn = ((sourceIn != null) ? sourceIn.volume : 0f);
        float volOut = ((sourceOut != null) ? sourceOut.volume : 0f);

        if (sourceIn != null)
        {
            sourceIn.volume = 0f;
            sourceIn.Play();
        }

        // Yielding the inner coroutine holds this one until the ramp finishes, so the stop and the
        // volume restores below run only after it.
        yield return StartCoroutine(Utils.DoOverTime(fadeTime,
        (float dt) =>
        {
            if (sourceIn != null)
            {
                sourceIn.volume = Mathf.Lerp(0f, volIn, dt);
            }

            if (sourceOut != null)
            {
                sourceOut.volume = Mathf.Lerp(volOut, 0f, dt);
            }
        }
        , null, false));

        // The stopped source gets its old volume back so a later Play isn't silent.
        if (sourceOut != null)
        {
            sourceOut.Stop();
            sourceOut.volume = volOut;
        }

        if (sourceIn != null)
        {
            sourceIn.volume = volIn;
        }
    }

    /// <summary>
    /// Names that should keep looping; stopListLooped removes one to ask its coroutine to finish.
    /// </summary>
    private List<string> playlists = new List<string>();
    /// <summary>
    /// Names whose playList coroutine is still running, including its final fade-out.
    /// </summary>
    private List<string> playlistsPlaying = new List<string>();

    private void playListLooped(string name, List<AudioSource> list, bool crossFade = true)
    {
        // Each call starts its own coroutine; one for a name already running waits inside playList
        // until the earlier one ends.
        StartCoroutine(playList(name, list, crossFade));
    }

    private void stopListLooped(string name)
    {
        // Only flags the stop; the running coroutine sees the missing name on a later frame and
        // fades out.
        if (playlists.Contains(name))
        {
            playlists.Remove(name);
        }
    }

    private IEnumerator playList(string name, List<AudioSource> list, bool crossFade = true)
    {
        //	check if the same playlist name is playing
        while (playlistsPlaying.Contains(name))
        {
            yield return null;
        }

        // Reaching here means no earlier coroutine of this name is alive. Calling PlayMenuMusic
        // while it plays therefore queues a second run that starts after the first is stopped and
        // faded.
        playlists.Add(name);
        playlistsPlaying.Add(name);

        AudioSource current = null;

        while (playlists.Contains(name))
        {
            // With one source and no crossfade, as for menu music, each pass replays it after it
            // ends, which gives a loop.
            for (int i = 0; i < list.Count; ++i)
            {
                if (crossFade)
                {
                    yield return StartCoroutine(doCrossFade(current, list[i]));
                }
                else
                {
                    if (current != null)
                    {
                        current.Stop();
                    }
                    list[i].Play();
                }

                current = list[i];

                if (crossFade)
                {
                    // Waits until only fadeTime remains so the next crossfade overlaps the tail;
                    // e.g. a 120 s clip hands over at 119 s.
                    while (current.clip.length - current.time > fadeTime)
                    {
                        if (!playlists.Contains(name))
                        {
                            // Leaves only this wait; the outer while checks the name again once
                            // the for loop ends.
                            break;
                        }

                        yield return null;
                    }
                }
                else
                {
                    while (current.isPlaying)
                    {
                        if (!playlists.Contains(name))
                        {
                            break;
                        }

                        yield return null;
                    }
                }
            }
            // Yields between passes so an empty list doesn't spin forever within one frame.
            yield return null;
        }

        if (current != null)
        {
            // Fades the last track out over fadeTime before the name is released.
            yield return StartCoroutine(doCrossFade(current, null));
        }

        if (playlists.Contains(name))
        {
            playlists.Remove(name);
        }

        // Releases any playList of the same name that is waiting at the top.
        playlistsPlaying.Remove(name);
    }

	//-----------------------------------------------------
    //
	//	SFX
	//
	//-----------------------------------------------------
    public static void PlayClick()
    {
        if (Instance != null)
        {
            // Each effect plays a source chosen by its SFXSource, without a fade.
            Instance.playAudio(Instance.click.GetSourceRandomed());
        }      
    }

    public static void PlayDieClick()
    {
        if (Instance != null)
        {
            Instance.playAudio(Instance.dieClick.GetSourceRandomed());
        }
    }

    public static void PlayDieRoll()
    {
        if (Instance != null)
        {
            Instance.playAudio(Instance.dieRoll.GetSourceRandomed());
        }
    }

    public static void PlayDieFire()
    {
        if (Instance != null)
        {
            Instance.playAudio(Instance.fireDie.GetSourceRandomed());
        }
    }

    public static void StopDieFire()
    {
        if (Instance != null)
        {
            // stopAudio fades by default, so the fire sound ramps down over fadeTime; the source
            // is chosen the same way as in PlayDieFire.
            Instance.stopAudio(Instance.fireDie.GetSourceRandomed());
        }
    }

    public static void PlayHit()
    {
        if (Instance != null)
        {
            Instance.playAudio(Instance.hit.GetSourceRandomed());
        }
    }

    public static void PlayNotification()
    {
        if (Instance != null)
        {
            Instance.playAudio(Instance.notification.GetSourceRandomed());
        }
    }

    public static void PlayWheel()
    {
        if (Instance != null)
        {
            Instance.playAudio(Instance.wheel.GetSourceRandomed());
        }
    }

    public static void PlayWinGame()
    {
        if (Instance != null)
        {
            Instance.playAudio(Instance.winGame.GetSourceRandomed());
        }
    }

    public static void PlayLoseGame()
    {
        if (Instance != null)
        {
            Instance.playAudio(Instance.loseGame.GetSourceRandomed());
        }
    }

    public static void PlayLoseGem()
    {
        if (Instance != null)
        {
            Instance.playAudio(Instance.loseGem.GetSourceRandomed());
        }
    }

    public static void PlayMenuTransition()
    {
        if (Instance != null)
        {
            Instance.playAudio(Instance.MenuTransition.GetSourceRandomed());
        }
    }

    public static void PlayDoorsOpenning()
    {
        if (Instance != null)
        {
            Instance.playAudio(Instance.OpenDoors.GetSourceRandomed());
        }
    }

    public static void PlayDoorsClosing()
    {
        if (Instance != null)
        {
            Instance.playAudio(Instance.CloseDoors.GetSourceRandomed());
        }
    }

    public static void PlayWOFPrize()
    {
        if (Instance != null)
        {
            Instance.playAudio(Instance.WOFPrize.GetSourceRandomed());
        }
    }

    public static void PlayDieFlip()
    {
        if (Instance != null)
        {
            Instance.playAudio(Instance.dieFlip.GetSourceRandomed());
        }
    }

    public static void PlayBuyCoin()
    {
        if (Instance != null)
        {
            Instance.playAudio(Instance.buyCoin.GetSourceRandomed());
        }
    }

    public static void PlayPieceMove()
    {
        if (Instance != null)
        {
            Instance.playAudio(Instance.movement.GetSourceRandomed());
        }
    }

	//-----------------------------------------------------
    //
	//	MUSIC
	//
	//-----------------------------------------------------       
    public static void PlayMenuMusic()
    {
        if (Instance != null)
        {
            // A single-source list without crossfade, so the track restarts each time it ends
            // until StopMenuMusic.
            Instance.playListLooped(
                "menuMusic",
                new List<AudioSource>
                {
                    instance.menuMusic
                },
                false
                );
        }
    }

    public static void StopMenuMusic()
    {
        if (Instance != null)
        {
            // The music fades out over fadeTime after this returns, not at once.
            Instance.stopListLooped("menuMusic");
        }
    }
}
