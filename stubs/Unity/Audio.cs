// Stand-in for Unity: the audio part of the engine surface the game calls (UnityEngine and its packages can't be had here).
// Nothing is heard: a source keeps its settings and knows, by game time and its clip's length, whether it is playing.
using UnityEngine.Audio;

namespace UnityEngine
{
    public partial class AudioBehaviour : Behaviour
    {
    }
    public sealed partial class AudioListener : AudioBehaviour
    {
    }
    public sealed partial class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5007.7f;
    }
    public enum AudioRolloffMode
    {
        Logarithmic=0,
    }
    public sealed partial class AudioSource : AudioBehaviour
    {
        bool playing;
        /// <summary>Game time at which the clip's start is (or was) heard, and where a stopped source stands.</summary>
        float begun, at;
        float oneShotsEnd = float.NegativeInfinity;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        float Speed => Mathf.Max(Mathf.Abs(pitch), 0.01f);
        float Played => (Time.time - begun) * Speed;
        /// <summary>Seconds into the clip.</summary>
        public float time
        {
            get => !playing ? at : loop && clip != null && clip.length > 0f ? Mathf.Repeat(Played, clip.length) : Mathf.Max(0f, Played);
            set
            {
                at = value;
                begun = Time.time - value / Speed;
            }
        }
        public bool isPlaying => playing && clip != null && (loop || Played < clip.length) || Time.time < oneShotsEnd;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public void Play() => PlayDelayed(0f);
        public void PlayDelayed(float delay)
        {
            playing = true;
            begun = Time.time + delay - at / Speed;
            at = 0f;
        }
        public void Stop()
        {
            playing = false;
            at = 0f;
            oneShotsEnd = float.NegativeInfinity;
        }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null) oneShotsEnd = Mathf.Max(oneShotsEnd, Time.time + clip.length / Speed);
        }
        /// <summary>Plays the clip from a new object at the point, destroyed once the clip is over, as the engine does.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var holder = new GameObject("One shot audio");
            holder.transform.position = position;
            var source = holder.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Object.Destroy(holder, clip.length);
        }
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
    }
}
