using UnityEngine;

// Makes a light breathe like firelight. Noise, not random: random
// re-rolls every frame and reads as strobing, smooth noise wanders.
// The seed makes every light simmer differently, and the position
// jitter moves the light around in space, not just in brightness.
[RequireComponent(typeof(Light))]
public class LightFlicker : MonoBehaviour
{
    [SerializeField] float baseIntensity = 2f;
    [SerializeField] float flickerAmount = 0.6f;
    [SerializeField] float speed = 6f;
    [SerializeField] float positionJitter = 0.04f; // metres, 0 = stationary

    Light target;

    Vector3 basePosition;
    float seed;

    void Awake()
    {
        target = GetComponent<Light>();

        basePosition = transform.localPosition;
        seed = Random.value * 100f;
    }

    void Update()
    {
        float t = Time.time * speed;
        target.intensity = baseIntensity + (Mathf.PerlinNoise(seed, t) * 2f - 1f) * flickerAmount;

        transform.localPosition = basePosition + new Vector3(
            Mathf.PerlinNoise(seed + 10f, t) - 0.5f,
            0f,
            Mathf.PerlinNoise(seed + 20f, t) - 0.5f) * positionJitter;
    }
}
