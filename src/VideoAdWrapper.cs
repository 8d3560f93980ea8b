/*
 * Plays one rewarded video by trying ad networks in order. The shared static handler list is kept
 * in step with the catalog's provider list. PlayVideo runs Init first, so a changed catalog takes
 * effect on the next play. Each handler then gets a timed ad request. A handler without an ad
 * hands over to the next, and the first one that is ready plays and reports its outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIConnector;
using EvvodexUnity.Models;

/// <summary>
/// Plays a rewarded video: asks the handler of each provider of the catalog in turn for an ad and
/// plays the first one that has it.
/// </summary>
public static class VideoAdWrapper
{
    private const float requestTimeout = 5;

    private static List<KeyValuePair<VideoAdProvider, BaseVideoAdHandler>> handlers;

    public static void Init()
    {
        // Duplicate providers in the catalog are dropped, keeping each one's first position, so no
        // network is asked twice in one play.
        var providers = Catalog.instance.videoAdProviders.Distinct().ToList();
        // The existing handlers are reused only when none is null and their providers match the
        // catalog in the same order. Any difference rebuilds every handler.
        if (handlers != null && handlers.All(x => x.Value != null) && handlers.Select(x => x.Key).SequenceEqual(providers))
            return;

        if (handlers != null)
            foreach (var old in handlers.Where(x => x.Value != null))
                UnityEngine.Object.Destroy(old.Value.gameObject);
        handlers = new List<KeyValuePair<VideoAdProvider, BaseVideoAdHandler>>();
        foreach (var provider in providers)
        {
            var handler = create(provider);
            handler.Init();
            handlers.Add(new KeyValuePair<VideoAdProvider, BaseVideoAdHandler>(provider, handler));
        }
    }

    public static void PlayVideo(Action<ApiException, VideoAdProvider, bool> onResult)
    {
        Init();
        playFrom(0, onResult);
    }

    private static void playFrom(int index, Action<ApiException, VideoAdProvider, bool> onResult)
    {
        if (index >= handlers.Count)
        {
            // Reached when every handler said not ready, or when the list is empty. The provider
            // reported is default, the enum's first member.
            onResult(ApiException.CreateLocalError(Localize.Get("No video is available right now, please try again later")), default, false);
            return;
        }

        var provider = handlers[index].Key;
        var handler = handlers[index].Value;
        handler.RequestAd(requestTimeout, ready =>
        {
            if (!ready)
            {
                playFrom(index + 1, onResult);
                return;
            }

            // Only a ready handler plays. A null error gives a null exception, and the success
            // flag comes straight from the handler.
            handler.Play((success, error) =>
                onResult(error == null ? null : ApiException.CreateLocalError(error), provider, success));
        });
    }

    private static BaseVideoAdHandler create(VideoAdProvider provider)
    {
        switch (provider)
        {
            case VideoAdProvider.Tapsell:
                return BaseVideoAdHandler.Create<TapsellVideoAdHandler>(provider.ToString());
            case VideoAdProvider.UnityAds:
                return BaseVideoAdHandler.Create<UnityAdsVideoAdHandler>(provider.ToString());
            case VideoAdProvider.AdColony:
                return BaseVideoAdHandler.Create<AdColonyVideoAdHandler>(provider.ToString());
            case VideoAdProvider.Tapligh:
                return BaseVideoAdHandler.Create<TaplighVideoAdHandler>(provider.ToString());
            // Test and any value outside the named members get the test handler.
            default:
                return BaseVideoAdHandler.Create<TestVideoAdHandler>(provider.ToString());
        }
    }
}
