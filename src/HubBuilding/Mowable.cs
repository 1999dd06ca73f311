using System.Collections.Generic;
using UnityEngine;

// A patch of grass the scythe can cut. Cutting a tuft collapses its
// vertices onto its spot; with no mesh the whole object is one tuft
// and is switched off when cut.
public class Mowable : MonoBehaviour
{
    public static readonly List<Mowable> All = new List<Mowable>();

    Mesh mesh;
    Vector3[] vertices, tufts;
    int[] firsts;
    bool[] gone;
    Bounds area;

    public Color Tone { get; private set; } = new Color(0.36f, 0.44f, 0.17f);

    // Made at scatter time: the field's mesh, the tuft spots (local to
    // this object), and where each tuft's vertices begin; the vertex
    // count closes the last one.
    public void Field(Mesh field, List<Vector3> spots, List<int> starts, Color tone)
    {
        mesh = field;
        vertices = field.vertices;
        tufts = spots.ToArray();
        firsts = new int[starts.Count + 1];
        starts.CopyTo(firsts);
        firsts[firsts.Length - 1] = vertices.Length;
        gone = new bool[tufts.Length];
        Tone = tone;
        area = new Bounds(transform.TransformPoint(tufts[0]), Vector3.zero);
        foreach (var spot in tufts) area.Encapsulate(transform.TransformPoint(spot));
    }

    void OnEnable() { All.Add(this); }
    void OnDisable() { All.Remove(this); }

    // Cuts the standing tufts within radius (flat) and reach (height)
    // of center, adding their world spots to felled.
    public void Cut(Vector3 center, float radius, float reach, List<Vector3> felled)
    {
        if (mesh == null)
        {
            var spot = transform.position;
            if (Mathf.Abs(spot.y - center.y) > reach || Flat(spot - center) > radius * radius) return;
            felled.Add(spot);
            gameObject.SetActive(false);
            return;
        }
        var box = area;
        box.Expand(new Vector3(radius, reach, radius) * 2f);
        if (!box.Contains(center)) return;
        var local = transform.InverseTransformPoint(center);
        bool felledAny = false;
        for (int i = 0; i < tufts.Length; i++)
        {
            if (gone[i]) continue;
            if (Mathf.Abs(tufts[i].y - local.y) > reach) continue;
            if (Flat(tufts[i] - local) > radius * radius) continue;
            gone[i] = true;
            felledAny = true;
            for (int v = firsts[i]; v < firsts[i + 1]; v++) vertices[v] = tufts[i];
            felled.Add(transform.TransformPoint(tufts[i]));
        }
        if (felledAny) mesh.SetVertices(vertices);
    }

    static float Flat(Vector3 d) { return d.x * d.x + d.z * d.z; }
}
