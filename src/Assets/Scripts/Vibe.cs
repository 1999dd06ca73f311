using UnityEngine;

/// <summary>
/// The boombox's air. Stand near it while it plays and the player's body
/// misremembers itself: he runs faster and the strike lands harder. Walk off
/// (or let it end) and the boost drains away over the boombox's fade.
/// </summary>
public class Vibe : MonoBehaviour
{
    // How far beyond the sound's own edge the air still carries once inside.
    private const float EdgeSlack = 3f;

    public static Vibe Instance { get; private set; }

    /// <summary>0 with the player away, 1 beside a playing boombox.</summary>
    public float Level { get; private set; }

    /// <summary>Whether the player is in the air right now.</summary>
    public bool On { get; private set; }

    public float RunBonus => runBonus;
    public float StrikeBonus => strikeBonus;
    /// <summary>
    /// Scaled by Level: at Level 0.5, running is ×1.175 and the strike ×1.3.
    /// </summary>
    public float RunMultiplier => 1f + runBonus * Level;
    public float StrikeMultiplier => 1f + strikeBonus * Level;

    /// <summary>The current strike multiplier; 1 with no tape behind it.</summary>
    public static float Power => Instance != null ? Instance.StrikeMultiplier : 1f;

    [SerializeField] private FirstPersonController player;

    [SerializeField] private float runBonus = 0.35f;
    [SerializeField] private float strikeBonus = 0.6f;
    [SerializeField] private float riseSeconds = 1.2f;

    private void Awake()
    {
        // The last Vibe to wake becomes the instance.
        Instance = this;
    }

    private void Update()
    {
        Boombox boombox = Boombox.Instance;
        bool near = false;
        if (boombox != null && boombox.Playing && player != null)
        {
            // Once inside, the edge reaches a little further, so standing
            // right on it does not flicker the boost on and off.
            float range = boombox.Radius + (On ? EdgeSlack : 0f);
            // Squared lengths are compared, so no square root is taken.
            near = (player.transform.position - boombox.SoundPosition).sqrMagnitude <= range * range;
        }
        On = near;

        // Swing in quickly, settle back over the boombox's own fade.
        float fade = boombox != null ? boombox.FadeSeconds : 1f;
        // Scaled time: a full rise takes riseSeconds, a full drain takes fade.
        Level = Mathf.MoveTowards(Level, near ? 1f : 0f,
            Time.deltaTime / (near ? riseSeconds : fade));

        // The speed multiplier is rewritten every frame, including a return to 1.
        if (player != null) player.SpeedMultiplier = RunMultiplier;
    }
}
