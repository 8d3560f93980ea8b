// Stand-in of the Unity engine (UnityEngine.Audio): mixer snapshots that keep which one is in force.
namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        internal AudioMixerSnapshot current;
    }

    public class AudioMixerSnapshot : Object
    {
        [SerializeField] AudioMixer m_Mixer;
        public AudioMixer audioMixer => m_Mixer ?? (m_Mixer = new AudioMixer { name = "Mixer" });
        public void TransitionTo(float timeToReach) => audioMixer.current = this;
    }
}
