using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A bank of named sounds played through a pool of voices kept in DontDestroyOnLoad.
///
/// At plays a voice at a point, Here plays one from everywhere in 2D, and Loop attaches a
/// looping voice to an object; each goes through MazeOccluded.
/// </summary>
public static class MazeSound
{
    private static readonly Dictionary<string, List<AudioClip>> byName =
        new Dictionary<string, List<AudioClip>>();

    private static readonly List<AudioSource> pool = new List<AudioSource>();
    private static Transform home;
    private static int next;
    private const int Voices = 28;

    /// <summary>
    /// No sound at all in batch mode.
    /// </summary>
    public static bool Silent
    {
        get
        {
            return Application.isBatchMode;
        }
    }

    /// <summary>
    /// Adds clips to the bank, numbered variants grouped under the part of the name before
    /// the trailing index.
    /// </summary>
    public static void Register(IEnumerable<AudioClip> clips)
    {
        if (clips == null)
        {
            return;
        }

        foreach (AudioClip clip in clips)
        {
            if (clip == null)
            {
                continue;
            }

            string name = clip.name;
            int underscore = name.LastIndexOf('_');
            // Only a numeric suffix after a non-leading underscore is dropped: "step_3" joins
            // "step", while "_3" and "step_a" keep their full names.
            if (underscore > 0 && int.TryParse(name.Substring(underscore + 1), out _))
            {
                name = name.Substring(0, underscore);
            }

            if (!byName.TryGetValue(name, out List<AudioClip> list))
            {
                byName[name] = list = new List<AudioClip>();
            }

            // Registering the same clip twice adds it once, so repeats don't weight the random
            // pick.
            if (!list.Contains(clip))
            {
                list.Add(clip);
            }
        }
    }

    /// <summary>
    /// Whether anything is registered under this name.
    /// </summary>
    public static bool Has(string name)
    {
        // A null name throws, as with any Dictionary key.
        return byName.ContainsKey(name);
    }

    /// <summary>
    /// A random clip registered under this name, or null.
    /// </summary>
    public static AudioClip Clip(string name)
    {
        return byName.TryGetValue(name, out List<AudioClip> list) && list.Count > 0
            ? list[Random.Range(0, list.Count)]
            : null;
    }

    /// <summary>
    /// A voice at a point. Returns the source (or null), so a caller can stop() it.
    /// </summary>
    public static AudioSource At(string name, Vector3 at, float volume = 1f,
        float near = 2f, float far = 40f, float pitch = 1f)
    {
        AudioClip clip = Clip(name);
        return clip == null ? null : At(clip, at, volume, near, far, pitch);
    }

    /// <summary>
    /// A voice at a point, playing the given clip.
    /// </summary>
    public static AudioSource At(AudioClip clip, Vector3 at, float volume = 1f,
        float near = 2f, float far = 40f, float pitch = 1f)
    {
        if (Silent || clip == null)
        {
            return null;
        }

        AudioSource source = Take();
        source.transform.position = at;
        source.clip = clip;
        source.volume = volume;
        source.minDistance = near;
        source.maxDistance = far;
        // Up to five percent random pitch so repeated plays don't sound identical.
        source.pitch = pitch * Random.Range(0.95f, 1.05f);
        source.spatialBlend = 1f;
        source.loop = false;
        source.GetComponent<MazeOccluded>().Place(at, volume);
        source.Play();
        return source;
    }

    /// <summary>
    /// A voice from everywhere, in 2D.
    /// </summary>
    public static void Here(string name, float volume = 1f, float pitch = 1f)
    {
        AudioClip clip = Clip(name);
        if (Silent || clip == null)
        {
            return;
        }

        AudioSource source = Take();
        source.clip = clip;
        source.volume = volume;
        // A narrower three percent spread for 2D voices.
        source.pitch = pitch * Random.Range(0.97f, 1.03f);
        // Fully 2D, so the voice's leftover position from earlier use has no effect.
        source.spatialBlend = 0f;
        source.loop = false;
        source.GetComponent<MazeOccluded>().Place(null, volume);
        source.Play();
    }

    /// <summary>
    /// A looping voice attached to parent for as long as it lives.
    /// </summary>
    public static AudioSource Loop(string name, Transform parent,
        float near = 2f, float far = 30f, float volume = 1f)
    {
        AudioClip clip = Clip(name);
        if (Silent || clip == null || parent == null)
        {
            return null;
        }

        // Not taken from the pool, so it is never stolen; it lives and dies with parent.
        GameObject gameObject = new GameObject("Sound_" + name);
        gameObject.transform.SetParent(parent, false);
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = true;
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = near;
        source.maxDistance = far;
        source.dopplerLevel = 0f;
        source.volume = volume;
        // Low-pass filter for MazeOccluded to turn down.
        gameObject.AddComponent<AudioLowPassFilter>().cutoffFrequency = 22000f;
        gameObject.AddComponent<MazeOccluded>().Follow(volume);
        return source;
    }

    private static AudioSource Take()
    {
        if (home == null)
        {
            home = new GameObject("MazeSounds").transform;
            Object.DontDestroyOnLoad(home.gameObject);
            // Pooled voices are children of home, so once home is gone they are gone too and the
            // list must start over.
            pool.Clear();
        }

        // Also refills the pool after a clear, up to Voices.
        while (pool.Count < Voices)
        {
            GameObject gameObject = new GameObject("Voice");
            gameObject.transform.SetParent(home, false);
            AudioSource added = gameObject.AddComponent<AudioSource>();
            added.playOnAwake = false;
            added.rolloffMode = AudioRolloffMode.Logarithmic;
            added.dopplerLevel = 0f;
            AudioLowPassFilter filter = gameObject.AddComponent<AudioLowPassFilter>();
            filter.cutoffFrequency = 22000f;
            gameObject.AddComponent<MazeOccluded>();
            pool.Add(added);
        }

        for (int attempt = 0; attempt < pool.Count; attempt++)
        {
            // Scans from next, wrapping once. With next = 5, voices 5 and 6 playing and 7 free,
            // voice 7 is returned and next becomes 8.
            AudioSource source = pool[(next + attempt) % pool.Count];
            if (!source.isPlaying)
            {
                next = (next + attempt + 1) % pool.Count;
                return source;
            }
        }

        // Every voice is busy: the one at next is cut off and reused, so a source returned by At
        // earlier may be stopped and given another clip.
        AudioSource steal = pool[next];
        next = (next + 1) % pool.Count;
        steal.Stop();
        return steal;
    }
}
