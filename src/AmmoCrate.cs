/*
 * Keeps a static list of enabled crates and animates a lid hinge: Open records the time and plays
 * sounds through GunFx, and Update turns the time since then into a lid angle every frame.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ящик с патронами. При открытии крышка откидывается и закрывается обратно,
/// звучит звук открытия, а если что-то взято — ещё и звук взятия.
/// </summary>
public class AmmoCrate : MonoBehaviour
{
    /// <summary>
    /// OnEnable and OnDisable fill and empty this list, and ResetStatics clears it at subsystem
    /// registration so entries cannot carry over between play sessions.
    /// </summary>
    public static readonly List<AmmoCrate> All = new();
    const float OpenSeconds = 1.2f;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => All.Clear();

    Renderer[] renderers;
    Transform lid;
    Quaternion lidRest;
    /// <summary>
    /// Starts far in the past so that t is above 1 at load and the lid rests closed.
    /// </summary>
    float openedAt = -99;

    public Vector3 Center => renderers.Length > 0 ? renderers[0].bounds.center : transform.position;

    void Awake()
    {
        renderers = GetComponentsInChildren<Renderer>();
        lid = transform.Find("Lid");
        if (lid != null) lidRest = lid.localRotation;
    }

    void OnEnable() => All.Add(this);
    void OnDisable() => All.Remove(this);

    public void Open(bool any)
    {
        openedAt = Time.time;
        var fx = GunFx.Instance;
        if (fx == null) return;
        fx.Play(fx.Clips?.ammoOpen, Center, 0.8f);
        if (any) fx.Play(fx.Clips?.ammoGrab, Center, 0.9f);
    }

    void Update()
    {
        if (lid == null) return;
        float t = (Time.time - openedAt) / OpenSeconds;
        // The lid opens over the first 15% of OpenSeconds, stays open until 70%, then closes over
        // the last 30%; e.g. t = 0.85 gives 1 − 0.15/0.3 = 0.5.
        float open = t < 0 || t > 1 ? 0 : t < 0.15f ? t / 0.15f : t < 0.7f ? 1 : 1 - (t - 0.7f) / 0.3f;
        lid.localRotation = lidRest * Quaternion.Euler(-Mathf.SmoothStep(0, 1, open) * 75f, 0, 0);
    }
}
