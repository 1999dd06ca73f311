using UnityEngine;

// Particles that follow the global wind: emission rises with the local
// gust, a burst fires as the gust crosses the threshold, and the gust
// pushes the force over lifetime along the wind's direction.
[RequireComponent(typeof(ParticleSystem))]
public class GustDriven : MonoBehaviour
{
    [SerializeField] float calmEmission = 0.5f;
    [SerializeField] float gustEmission = 3f;
    [SerializeField] int burst = 6;
    [SerializeField] float burstThreshold = 0.35f;
    [SerializeField] float gustForce = 2f; // added to the base force along the wind

    ParticleSystem system;
    float baseRate;
    Vector3 baseForce;
    float lastGust;

    void Awake()
    {
        system = GetComponent<ParticleSystem>();
        baseRate = system.emission.rateOverTimeMultiplier;

        var force = system.forceOverLifetime;
        if (force.enabled && force.x.mode == ParticleSystemCurveMode.Constant)
            baseForce = new Vector3(force.x.constant, force.y.constant, force.z.constant);

        // The wind pushes in world space.
        force.enabled = true;
        force.space = ParticleSystemSimulationSpace.World;
    }

    void Update()
    {
        var wind = GlobalWind.Instance;
        if (wind == null) return;
        float gust = wind.GustAt(transform.position);

        var emission = system.emission;
        emission.rateOverTimeMultiplier = baseRate * (calmEmission + gust * gustEmission);
        if (gust > burstThreshold && lastGust <= burstThreshold && burst > 0) system.Emit(burst);
        lastGust = gust;

        var force = system.forceOverLifetime;
        var blown = baseForce + wind.Direction * (gust * gustForce);
        force.x = new ParticleSystem.MinMaxCurve(blown.x);
        force.y = new ParticleSystem.MinMaxCurve(blown.y);
        force.z = new ParticleSystem.MinMaxCurve(blown.z);
    }
}
