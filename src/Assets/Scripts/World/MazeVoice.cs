using UnityEngine;

/// <summary>
/// Through-walls treatment for all audio sources on this object: muffled and turned down by
/// how the maze lies between them and the listener; the sources themselves stay where they
/// are.
/// </summary>
public class MazeVoice : MonoBehaviour
{
    private AudioSource[] sources;
    private float[] volumes;
    private AudioLowPassFilter filter;
    private float next;

    private void Start()
    {
        sources = GetComponents<AudioSource>();
        volumes = System.Array.ConvertAll(sources, source => source.volume);
        filter = GetComponent<AudioLowPassFilter>();
    }

    private void Update()
    {
        if (Time.time < next || sources == null)
        {
            return;
        }

        next = Time.time + 0.2f;
        MazeAcoustics.Hear(transform.position, out _, out float cutoff, out float gain);
        if (filter != null)
        {
            filter.cutoffFrequency = cutoff;
        }

        for (int i = 0; i < sources.Length; i++)
        {
            if (sources[i] != null)
            {
                sources[i].volume = volumes[i] * Mathf.Clamp01(0.25f + gain);
            }
        }
    }
}
