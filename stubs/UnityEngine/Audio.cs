// Stand-in of the Unity engine (UnityEngine.Audio): mixer snapshots that keep which one is in force.
namespace UnityEngine.Audio
{
    public class AudioMixerSnapshot : Object
    {
        internal static AudioMixerSnapshot current;
        public void TransitionTo(float timeToReach) => current = this;
    }
}
