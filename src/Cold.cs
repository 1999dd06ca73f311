using UnityEngine;

/// <summary>
/// Холод после ночи без огня. Если очаг ночью погас, весь следующий день до заката
/// держится мороз: он плавно набирает силу и так же сходит, а ноги игрока еле идут.
/// </summary>
public class Cold : MonoBehaviour
{
    [SerializeField] FirstPersonController player;
    [SerializeField] float slowest = 0.6f;       // доля скорости ног в самый мороз
    [SerializeField] float easeSeconds = 4f;     // за сколько мороз набирает силу или сходит

    public static Cold Instance { get; private set; }
    public float Frost { get; private set; }

    void Awake()
    {
        Instance = this;
        if (player == null) player = FindAnyObjectByType<FirstPersonController>();
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void Update()
    {
        bool chilly = Hearth.Instance != null && Hearth.Instance.Chilly;
        Frost = Mathf.MoveTowards(Frost, chilly ? 1f : 0f, Time.deltaTime / easeSeconds);
        if (player != null) player.Chill = Mathf.Lerp(1f, slowest, Mathf.SmoothStep(0f, 1f, Frost));
    }
}
