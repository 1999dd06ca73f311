using UnityEngine;

/// <summary>
/// Ветер над лагерем: направление и порывы, которые бегут по нему.
/// Порыв — пятно шума, которое ветер несёт по миру, так что соседние места качает вместе.
/// </summary>
public class GlobalWind : MonoBehaviour
{
    [SerializeField] float heading = 60f;       // куда дует, в градусах от севера (+z) к востоку
    [SerializeField, Range(0f, 1f)] float gustiness = 0.5f;
    [SerializeField] float gustSpeed = 8f;      // м/с, с которой порывы бегут по ветру
    [SerializeField] float gustSize = 30f;      // м, поперечник порыва

    public static GlobalWind Instance { get; private set; }

    /// <summary>Куда дует ветер, единичный вектор в мире.</summary>
    public Vector3 Direction => new Vector3(Mathf.Sin(heading * Mathf.Deg2Rad), 0f, Mathf.Cos(heading * Mathf.Deg2Rad));

    /// <summary>Насколько ветер порывист, от 0 до 1.</summary>
    public float Gustiness => gustiness;

    /// <summary>Порыв в точке, около 0–1.</summary>
    public float GustAt(Vector3 position)
    {
        Vector3 d = Direction;
        float along = (position.x * d.x + position.z * d.z - Time.time * gustSpeed) / gustSize;
        float across = (position.z * d.x - position.x * d.z) / gustSize;
        return Mathf.Clamp01(Mathf.PerlinNoise(along, across) * 2f * gustiness);
    }

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}
