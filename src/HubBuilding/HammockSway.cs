using UnityEngine;

// Rocks the hammock about its local X axis, further as the local
// wind gust rises.
public class HammockSway : MonoBehaviour
{
    [SerializeField] float calmAngle = 1.5f;
    [SerializeField] float gustAngle = 4f;
    [SerializeField] float period = 4.2f; // seconds per rock
    [SerializeField] float easing = 0.6f; // how fast a rock answers a gust

    Quaternion rest;
    float push, phase;

    void Awake()
    {
        rest = transform.localRotation;
        phase = Random.value * 10f; // so hammocks don't rock in step
    }

    void Update()
    {
        var wind = GlobalWind.Instance;
        float target = wind != null ? wind.GustAt(transform.position) : 0f;
        push = Mathf.Lerp(push, target, 1f - Mathf.Exp(-easing * Time.deltaTime));

        // The long sine at the rocking rate plus a weaker one at an
        // unrelated rate, so the hammock doesn't tick.
        float s = Time.time * 2 * Mathf.PI / period + phase;
        float rocking = Mathf.Sin(s) * 0.8f + Mathf.Sin(s * 1.73f + 1.1f) * 0.2f;

        transform.localRotation = rest * Quaternion.Euler(rocking * (calmAngle + gustAngle * push), 0f, 0f);
    }
}
