using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Woodland bed and spot sounds for the island: day, evening and night beds crossfaded by the
/// hour, a breeze bed following the shared wind field, owls out in the groves after dark,
/// hammering from the workshop, leaves rustling in front of the groves as gusts pass, and
/// creaks when a gust is strong enough.
/// 
/// Outside the maze the beds thin with distance beyond the island's edge, so the forest wears
/// off towards the water.
/// </summary>
public class AmbientSoundscape : MonoBehaviour
{
    /// <summary>
    /// Day bed.
    /// </summary>
    [Header("Beds")]
    [SerializeField]
    private AudioClip day;

    /// <summary>
    /// Evening bed.
    /// </summary>
    [SerializeField]
    private AudioClip evening;

    /// <summary>
    /// Night bed.
    /// </summary>
    [SerializeField]
    private AudioClip night;

    /// <summary>
    /// Breeze bed.
    /// </summary>
    [SerializeField]
    private AudioClip breeze;

    /// <summary>
    /// Volume of the day, evening and night beds.
    /// </summary>
    [SerializeField]
    [Range(0f, 1f)]
    private float bedVolume = 0.45f;

    /// <summary>
    /// Distant breeze volume.
    /// </summary>
    [SerializeField]
    [Range(0f, 1f)]
    private float breezeVolume = 0.3f;

    /// <summary>
    /// Owl calls.
    /// </summary>
    [Header("Owls in the groves")]
    [SerializeField]
    private AudioClip[] owls;

    /// <summary>
    /// Owl spots.
    /// </summary>
    [SerializeField]
    private Transform[] owlSpots;

    /// <summary>
    /// Owl interval.
    /// </summary>
    [SerializeField]
    private Vector2 owlInterval = new Vector2(25f, 60f);

    /// <summary>
    /// Owl volume.
    /// </summary>
    [SerializeField]
    [Range(0f, 1f)]
    private float owlVolume = 0.5f;

    /// <summary>
    /// Hammering.
    /// </summary>
    [Header("Hammering in the workshop")]
    [SerializeField]
    private AudioClip[] hammering;

    /// <summary>
    /// Workshop spots.
    /// </summary>
    [SerializeField]
    private Transform[] workshopSpots;

    /// <summary>
    /// Hammer interval.
    /// </summary>
    [SerializeField]
    private Vector2 hammerInterval = new Vector2(20f, 60f);

    /// <summary>
    /// Hammer volume.
    /// </summary>
    [SerializeField]
    [Range(0f, 1f)]
    private float hammerVolume = 0.6f;

    /// <summary>
    /// Rustle loop.
    /// </summary>
    [Header("Gusts")]
    [SerializeField]
    private AudioClip rustle;

    /// <summary>
    /// Rustle spots: out in front of the maple groves.
    /// </summary>
    [SerializeField]
    private Transform[] rustleSpots;

    /// <summary>
    /// Rustle volume.
    /// </summary>
    [SerializeField]
    [Range(0f, 1f)]
    private float rustleVolume = 0.5f;

    /// <summary>
    /// Creak clips: one-shots taken when the wind is live.
    /// </summary>
    [SerializeField]
    private AudioClip[] creaks;

    /// <summary>
    /// Creak spots.
    /// </summary>
    [SerializeField]
    private Transform[] creakSpots;

    /// <summary>
    /// Creak volume.
    /// </summary>
    [SerializeField]
    [Range(0f, 1f)]
    private float creakVolume = 0.55f;

    /// <summary>
    /// Creaks start at this much gust.
    /// </summary>
    [SerializeField]
    private float creakThreshold = 0.3f;

    /// <summary>
    /// Random range of seconds between creaks.
    /// </summary>
    [SerializeField]
    private Vector2 creakCooldown = new Vector2(8f, 22f);

    private AudioSource daySource;
    private AudioSource eveningSource;
    private AudioSource nightSource;
    private AudioSource breezeSource;
    private AudioSource[] rustleSources;
    private AudioSource[] creakSources;
    private float[] nextCreak;
    private Transform listener;
    /// <summary>
    /// Distance fade shared by every sound here: 1 in the maze or on the island, 0 thirty units
    /// past its edge.
    /// </summary>
    private float here = 1f;

    private void Start()
    {
        daySource = CreateLoop("Day", day);
        eveningSource = CreateLoop("Evening", evening);
        nightSource = CreateLoop("Night", night);
        breezeSource = CreateLoop("Breeze", breeze);

        if (owls != null && owls.Length > 0 && owlSpots != null && owlSpots.Length > 0)
        {
            // Owls are held back by day. Hammering, below, plays at any hour.
            StartCoroutine(Scatter("Owls", owls, owlSpots, owlInterval, owlVolume, 8f, 120f, true));
        }

        if (hammering != null && hammering.Length > 0 && workshopSpots != null && workshopSpots.Length > 0)
        {
            StartCoroutine(Scatter("Hammering", hammering, workshopSpots, hammerInterval, hammerVolume, 4f, 70f,
                false));
        }

        // Rustle loops start at volume 0 and Update raises them. Creak sources get no loop and
        // only take one-shots.
        rustleSources = CreateSpots("Rustle", rustleSpots, rustle, true, 6f, 70f);
        creakSources = CreateSpots("Creak", creakSpots, null, false, 5f, 60f);
        // One due time per creak source, staggered so they don't all fire at once.
        nextCreak = new float[creakSources.Length];
        for (int creak = 0; creak < nextCreak.Length; creak++)
        {
            nextCreak[creak] = Time.time + Random.Range(creakCooldown.x, creakCooldown.y);
        }

        AudioListener heard = FindAnyObjectByType<AudioListener>();
        // Falls back to this object so Update still has a position to measure from.
        listener = heard != null ? heard.transform : transform;
    }

    private void Update()
    {
        if (listener == null)
        {
            return;
        }

        MazeGates gate = MazeGates.Instance;
        float island = 54f;
        // Distance past the island's square edge: a listener at x = 69 is 15 past, so the target
        // is 0.5. At 84 or beyond it is 0, and inside the square it clamps to 1.
        float beyond = Mathf.Max(Mathf.Abs(listener.position.x), Mathf.Abs(listener.position.z)) - island;
        float target = gate != null && gate.IsInside(listener.position)
            ? 1f
            : Mathf.Clamp01(1f - beyond / 30f);
        // Eases at 0.4 per second, so a full fade takes 2.5 s.
        here = Mathf.MoveTowards(here, target, Time.deltaTime * 0.4f);

        DayNightCycle sky = DayNightCycle.Instance;
        float hour = sky != null ? sky.Hour : 12f;
        // Rises from 5.5 to 7.5 and falls from 16.5 to 18. At 17:00 it is about 0.67.
        float daytime = Mathf.Clamp01(
            Mathf.InverseLerp(5.5f, 7.5f, hour) * Mathf.InverseLerp(18f, 16.5f, hour));
        // Full from 17.5 to 19.5, plus a dawn bump between 4 and 7 capped at 0.6. At 17:00 it is
        // also about 0.67, overlapping the day bed.
        float evening = Mathf.Clamp01(
            Mathf.Min(Mathf.InverseLerp(16f, 17.5f, hour), Mathf.InverseLerp(21f, 19.5f, hour))) +
                        Mathf.Clamp01(Mathf.Min(
                            Mathf.InverseLerp(4f, 5f, hour), Mathf.InverseLerp(7f, 6f, hour))) * 0.6f;
        // Night takes what is left and never goes below zero, e.g. 0 at 17:00.
        float night = Mathf.Clamp01(1f - daytime - evening);
        Set(daySource, daytime * bedVolume);
        Set(eveningSource, evening * bedVolume);
        Set(nightSource, night * bedVolume);

        GlobalWind windfield = GlobalWind.Instance;
        float gust = windfield != null ? windfield.GustAt(listener.position) : 0.3f;
        // With no wind field: 0.5 + 0.2 + 0.3 × 0.8 = 0.94 of breezeVolume.
        Set(breezeSource,
            breezeVolume *
            (0.5f + (windfield != null ? windfield.Gustiness * 0.3f : 0.2f) + gust * 0.8f));

        // Without a wind field, rustles stay silent and creaks never fire.
        if (windfield == null)
        {
            return;
        }

        for (int rustler = 0; rustler < rustleSources.Length; rustler++)
        {
            // Set directly with no easing; each rustle source lines up with its spot because
            // CreateSpots makes one per spot.
            rustleSources[rustler].volume = rustleVolume * here *
                                            (0.2f + windfield.GustAt(rustleSpots[rustler].position) * 1.6f);
        }

        for (int creak = 0; creak < creakSources.Length; creak++)
        {
            if (Time.time < nextCreak[creak] || creaks == null || creaks.Length == 0)
            {
                continue;
            }

            // A calm spot keeps its due time, so it creaks as soon as a gust crosses the
            // threshold.
            if (windfield.GustAt(creakSpots[creak].position) < creakThreshold)
            {
                continue;
            }

            creakSources[creak].pitch = Random.Range(0.85f, 1.15f);
            creakSources[creak].PlayOneShot(creaks[Random.Range(0, creaks.Length)], creakVolume * here);
            nextCreak[creak] = Time.time + Random.Range(creakCooldown.x, creakCooldown.y);
        }
    }

    private void Set(AudioSource source, float volume)
    {
        if (source != null)
        {
            // Applies the distance fade and eases at 0.3 per second: 0 to 0.45 takes 1.5 s.
            source.volume = Mathf.MoveTowards(source.volume, volume * here, Time.deltaTime * 0.3f);
        }
    }

    private AudioSource[] CreateSpots(string sourceName, Transform[] spots, AudioClip loop, bool play,
        float minDistance, float maxDistance)
    {
        // Null spots give an empty array, so Update's loops run zero times.
        if (spots == null)
        {
            return new AudioSource[0];
        }

        AudioSource[] sources = new AudioSource[spots.Length];
        for (int spot = 0; spot < spots.Length; spot++)
        {
            GameObject gameObject = new GameObject(sourceName);
            // Keeps local position at zero, so the source sits on the spot and follows it.
            gameObject.transform.SetParent(spots[spot], false);
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.spatialBlend = 1f;
            source.minDistance = minDistance;
            source.maxDistance = maxDistance;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.dopplerLevel = 0f;
            source.playOnAwake = false;
            if (loop != null)
            {
                source.clip = loop;
                source.loop = true;
                source.volume = 0f;
                // Offset before Play so the loop begins part-way in.
                StartAnywhere(source);
                if (play)
                {
                    source.Play();
                }
            }

            sources[spot] = source;
        }

        return sources;
    }

    private AudioSource CreateLoop(string sourceName, AudioClip clip)
    {
        if (clip == null)
        {
            return null;
        }

        GameObject gameObject = new GameObject(sourceName);
        gameObject.transform.SetParent(transform, false);
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = true;
        source.volume = 0f;
        // 2D, heard the same anywhere; fading with distance is left to the fade factor.
        source.spatialBlend = 0f;
        source.playOnAwake = false;
        StartAnywhere(source);
        source.Play();
        return source;
    }

    private static void StartAnywhere(AudioSource source)
    {
        // Start each loop part-way in, so loops sharing a clip don't play in step.
        if (source.clip.loadState == AudioDataLoadState.Loaded && source.clip.length > 0f)
        {
            // Stops short of the last tenth of the clip.
            source.time = Random.Range(0f, source.clip.length * 0.9f);
        }
    }

    private IEnumerator Scatter(
        string sourceName,
        AudioClip[] clips,
        Transform[] spots,
        Vector2 interval,
        float volume,
        float minDistance,
        float maxDistance,
        bool nightOnly)
    {
        GameObject gameObject = new GameObject(sourceName);
        gameObject.transform.SetParent(transform, false);
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        source.minDistance = minDistance;
        source.maxDistance = maxDistance;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.dopplerLevel = 0f;
        source.playOnAwake = false;
        // The first call comes sooner than the regular gap, e.g. owls after 6.25 to 30 s.
        yield return new WaitForSeconds(Random.Range(interval.x * 0.25f, interval.y * 0.5f));

        while (true)
        {
            DayNightCycle sky = DayNightCycle.Instance;
            // With no day-night cycle, owls call at any hour.
            bool skip = nightOnly && sky != null && sky.IsDay;
            if (!skip)
            {
                // One source serves every spot, so it is moved to the chosen spot before playing.
                gameObject.transform.position = spots[Random.Range(0, spots.Length)].position;
                source.pitch = Random.Range(0.92f, 1.06f);
                source.PlayOneShot(clips[Random.Range(0, clips.Length)], volume * here);
            }

            yield return new WaitForSeconds(Random.Range(interval.x, interval.y));
        }
    }
}
