using UnityEngine;

/// <summary>
/// A maze sound through walls: placed at where it seems to be from the listener
/// (MazeAcoustics) and the lowpass filter on it turned down to match. Follow keeps a looping
/// source tracking its parent while it plays.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class MazeOccluded : MonoBehaviour
{
    private AudioSource source;
    private AudioLowPassFilter filter;
    private Vector3? fixedAt;
    private bool following;
    private float next;
    private float volume = 1f;

    private void Awake()
    {
        source = GetComponent<AudioSource>();
        filter = GetComponent<AudioLowPassFilter>();
    }

    /// <summary>
    /// Placed at a point; with no point the sound plays unchanged.
    /// </summary>
    public void Place(Vector3? at, float baseVolume)
    {
        fixedAt = at;
        following = false;
        volume = baseVolume;
        next = 0f;
        Apply();
    }

    /// <summary>
    /// Track the parent (MazeSound.Loop): for as long as it is playing.
    /// </summary>
    public void Follow(float baseVolume)
    {
        following = true;
        fixedAt = null;
        volume = baseVolume;
    }

    /// <remarks>
    /// Base volume before the occlusion gain.
    /// </remarks>
    public float Volume
    {
        get
        {
            return volume;
        }

        set
        {
            volume = value;
        }
    }

    private void LateUpdate()
    {
        if (source == null || !source.isPlaying || Time.time < next)
        {
            return;
        }

        next = Time.time + (following ? 0.1f : 0.25f);
        Apply();
    }

    private void Apply()
    {
        if (source == null)
        {
            return;
        }

        if (!following && fixedAt == null)
        {
            // No position: as written.
            if (filter != null)
            {
                filter.cutoffFrequency = 22000f;
            }

            source.volume = volume;
            return;
        }

        Vector3 where = following
            ? transform.parent != null ? transform.parent.position : transform.position
            : fixedAt.Value;
        MazeAcoustics.Hear(where, out Vector3 seemsAt, out float cutoff, out float gain);
        transform.position = seemsAt;
        if (filter != null)
        {
            filter.cutoffFrequency = cutoff;
        }

        source.volume = volume * gain;
    }
}
