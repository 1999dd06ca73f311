using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hides the hub's renderers and terrains while the camera is neither inside the maze nor able to
/// see through one of its gates, and shows them again the moment it can. Visibility only; nothing is
/// destroyed. Wall renderers are included only within a square reach of the hub's centre.
/// </summary>
public class HubCulling : MonoBehaviour
{
    private readonly List<Renderer> inside = new();
    private readonly List<Terrain> terrains = new();
    private bool shown = true;
    [SerializeField] private Camera view;

    private void Start()
    {
        if (view == null) { view = Camera.main; }
        // This is a square reach of 53 on x and z around the hub, measured to each wall renderer's
        // bounds centre.
        const float reach = 53f;
        // Only direct children are sorted into walls and the rest.
        foreach (Transform child in transform)
        {
            if (child.name.StartsWith("Wall_"))
            {
                // Inactive renderers are included so they are hidden too if they are enabled
                // later.
                foreach (Renderer r in child.GetComponentsInChildren<Renderer>(true))
                {
                    Vector3 c = r.bounds.center;
                    if (Mathf.Max(Mathf.Abs(c.x - transform.position.x), Mathf.Abs(c.z - transform.position.z)) < reach)
                    { inside.Add(r); }
                }
            }
            else
            {
                inside.AddRange(child.GetComponentsInChildren<Renderer>(true));
                terrains.AddRange(child.GetComponentsInChildren<Terrain>(true));
            }
        }
    }

    private void LateUpdate()
    {
        MazeGates gates = MazeGates.Instance;
        if (view == null || gates == null) { return; }
        Vector3 eye = view.transform.position;
        bool wanted = gates.IsInside(eye) || gates.SeenThrough(eye);
        // Renderers are only touched when visibility changes. shown starts true to match the scene
        // as loaded.
        if (wanted == shown) { return; }
        shown = wanted;
        foreach (Renderer r in inside)
        {
            // forceRenderingOff leaves the objects active, so their scripts and colliders keep
            // running.
            if (r != null) { r.forceRenderingOff = !wanted; }
        }
        foreach (Terrain t in terrains)
        {
            if (t != null) { t.drawHeightmap = t.drawTreesAndFoliage = wanted; }
        }
    }
}
