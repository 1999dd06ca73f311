using System.Collections.Generic;
using UnityEngine;

/// <summary>Предмет, который можно поднять и держать в руке. Пока его держат, оригинал
/// спрятан, а в руке показывается его копия.</summary>
public class Tool : MonoBehaviour
{
    public enum Kind
    {
        Sledgehammer,
        Spade,
        Hatchet,
        Boombox,
        Scythe,
    }

    /// <summary>Как предмет сидит в ладони: точка хвата, куда смотрят рукоять и лицевая сторона,
    /// и как им бьют — замах, удар, отдых, дальность и вес.</summary>
    public struct Spec
    {
        public string name;
        public Vector3 grip, head, face;
        public float windup, strike, recover;
        public float reach;
        public float weight;
        public bool strikes;
        public bool mows; // косит траву
    }

    public static Spec For(Kind kind) => kind switch
    {
        Kind.Sledgehammer => new Spec
        {
            name = "кувалду", grip = new Vector3(0, 0.15f, 0),
            head = Vector3.up, face = Vector3.right,
            windup = 0.32f, strike = 0.14f, recover = 0.45f, reach = 2f, weight = 1f, strikes = true,
        },
        Kind.Spade => new Spec
        {
            name = "лопату", grip = new Vector3(0, 0.95f, 0),
            head = Vector3.down, face = Vector3.forward,
            windup = 0.24f, strike = 0.12f, recover = 0.35f, reach = 2f, weight = 0.6f, strikes = true,
        },
        Kind.Scythe => new Spec
        {
            name = "косу", grip = new Vector3(0, 0.1f, 0),
            head = Vector3.up, face = Vector3.left,
            windup = 0.3f, strike = 0.24f, recover = 0.4f, reach = 2.2f, weight = 0.5f, strikes = true, mows = true,
        },
        Kind.Boombox => new Spec
        {
            name = "бумбокс", grip = new Vector3(0, 0.4f, 0),
            head = Vector3.right, face = Vector3.down,
            weight = 0.5f,
        },
        _ => new Spec
        {
            name = "топор", grip = new Vector3(0, 0.05f, 0),
            head = Vector3.up, face = Vector3.forward,
            windup = 0.14f, strike = 0.08f, recover = 0.25f, reach = 1.6f, weight = 0.25f, strikes = true,
        },
    };

    /// <summary>Поворот, при котором рукоять предмета смотрит вдоль <paramref name="head"/>,
    /// а лицевая сторона — вдоль <paramref name="face"/>.</summary>
    public static Quaternion Orient(Spec spec, Vector3 head, Vector3 face) =>
        Quaternion.LookRotation(face, head) * Quaternion.Inverse(Quaternion.LookRotation(spec.face, spec.head));

    public static readonly List<Tool> All = new List<Tool>();

    [SerializeField] private string id;
    [SerializeField] private Kind kind;

    private Renderer[] renderers;

    public string Id => id;
    public Kind Type => kind;
    public Spec Info => For(kind);

    /// <summary>0 — лежит на земле; иначе — тот, кто его сейчас держит.</summary>
    public int Holder { get; private set; }

    public Vector3 Center => renderers[0].bounds.center;

    /// <summary>Верх предмета.</summary>
    public Vector3 Top => renderers[0].bounds.center + Vector3.up * renderers[0].bounds.extents.y * 0.8f;

    public static Tool Find(string toolId) => All.Find(t => t.id == toolId);

    private void Awake() => renderers = GetComponentsInChildren<Renderer>();
    private void OnEnable() => All.Add(this);
    private void OnDisable() => All.Remove(this);

    /// <summary>Оригинал прячется, пока его держат, и снова виден, когда он лежит на земле.</summary>
    public void SetHolder(int holder)
    {
        Holder = holder;
        foreach (Renderer renderer in renderers) renderer.enabled = holder == 0;
    }

    /// <summary>Положение предмета на земле: коса ложится плашмя, колотящее встаёт боком
    /// по направлению <paramref name="flat"/>, прочее разворачивается против него.</summary>
    public Quaternion RestingRotation(Vector3 flat)
    {
        if (Info.mows) return Quaternion.LookRotation(Vector3.down, Vector3.Cross(Vector3.up, flat));
        return Info.strikes ? Quaternion.LookRotation(flat) * Quaternion.Euler(0, 0, 90) : Quaternion.LookRotation(-flat);
    }

    /// <summary>Кладёт предмет наземь: неколотящий сохраняет лишь поворот вокруг вертикали.
    /// Затем нижний край предмета притирается к поверхности под ним.</summary>
    public void PutDown(Vector3 position, Quaternion rotation)
    {
        if (!Info.strikes) rotation = Quaternion.Euler(0, rotation.eulerAngles.y, 0);

        transform.SetPositionAndRotation(position, rotation);
        SetHolder(0);

        Bounds bounds = renderers[0].bounds;
        Vector3 top = new Vector3(bounds.center.x, bounds.max.y + 0.5f, bounds.center.z);
        if (Physics.Raycast(top, Vector3.down, out RaycastHit hit, bounds.size.y + 3f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            transform.position += Vector3.up * (hit.point.y - bounds.min.y);
        }
    }

    /// <summary>Делает копию меша предмета под <paramref name="parent"/>, сдвинутую так,
    /// чтобы точка хвата пришлась на родителя; масштаб родителя компенсируется.</summary>
    public GameObject MakeCopy(Transform parent)
    {
        MeshFilter source = GetComponentInChildren<MeshFilter>();

        GameObject copy = new GameObject(name + "_Held");
        copy.transform.SetParent(parent, false);

        Vector3 parentScale = parent.lossyScale;
        copy.transform.localScale = new Vector3(1f / parentScale.x, 1f / parentScale.y, 1f / parentScale.z);

        GameObject meshObject = new GameObject("Mesh", typeof(MeshFilter), typeof(MeshRenderer));
        meshObject.transform.SetParent(copy.transform, false);
        meshObject.transform.localScale = source.transform.lossyScale;
        meshObject.transform.localPosition = -Vector3.Scale(Info.grip, source.transform.lossyScale);

        meshObject.GetComponent<MeshFilter>().sharedMesh = source.sharedMesh;
        meshObject.GetComponent<MeshRenderer>().sharedMaterials =
            source.GetComponent<MeshRenderer>().sharedMaterials;

        return copy;
    }
}
