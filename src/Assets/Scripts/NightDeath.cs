using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Sun rules and death. Before the sun goes down a player still out in the
/// Maze is warned to get back. When he dies, his tools fall where he stood,
/// a dark veil settles over him, and a press wakes him again.
/// </summary>
public class NightDeath : MonoBehaviour
{
    /// <summary>
    /// Its enabled flag is switched off while dead, which freezes movement until Respawn turns it
    /// back on.
    /// </summary>
    [SerializeField] private FirstPersonController player;
    [SerializeField] private ToolHolder tools;
    [SerializeField] private float warnSeconds = 45f;
    [SerializeField] private float respawnDelay = 2.5f;

    /// <summary>
    /// Starts at -1 so the first night's warning is never mistaken for one already given.
    /// </summary>
    private int warnedCycle = -1;
    /// <summary>
    /// Starts true, so gates that are already closed at startup do not pull the player.
    /// </summary>
    private bool wasClosed = true;
    private float hideWarningAt = -1f;
    private bool dead;
    private float diedAt;
    private HubNetwork network;
    private Image veil;
    private float veilAlpha;

    public bool Dead => dead;

    private void Awake()
    {
        BuildVeil();
    }

    private void Update()
    {
        DayNightCycle cycle = DayNightCycle.Instance;
        MazeGates gates = MazeGates.Instance;
        // Until every singleton exists nothing runs, the veil fade included.
        if (cycle == null || gates == null || player == null || ScreenMessage.Instance == null) return;

        // The veil settles dark red over the player instead of winking out.
        veilAlpha = Mathf.MoveTowards(veilAlpha, dead ? 0.82f : 0f,
            Time.unscaledDeltaTime / (dead ? 1.5f : 0.8f));
        // Rates use unscaled time: dark (0.82) in about 1.23 s (0.82 × 1.5), clear in about 0.66 s
        // (0.82 × 0.8).
        veil.color = new Color(0.16f, 0.01f, 0.01f, veilAlpha);
        // A fully clear veil is switched off rather than drawn transparent.
        veil.enabled = veilAlpha > 0f;

        if (dead)
        {
            // The fall is felt before anything can be pressed away.
            if (Time.unscaledTime - diedAt > respawnDelay && WakePressed()) Respawn();
            return;
        }

        // Closing onto a player standing in the doorway pulls him out of it -
        // the wall must never trap him.
        if (gates.Closed && !wasClosed) PullOutOfDoorway(gates);
        wasClosed = gates.Closed;

        // The maze is anywhere the gates do not count as inside.
        bool inMaze = !gates.IsInside(player.transform.position);

        // The sun sets on the maze: a little warning, once per night.
        int cyclesNow = (int)(DayNightCycle.ServerTime / (cycle.DaySeconds + cycle.NightSeconds));
        if (cycle.IsDay && inMaze && cycle.SecondsLeft <= warnSeconds && warnedCycle != cyclesNow)
        {
            warnedCycle = cyclesNow;
            int left = Mathf.CeilToInt(cycle.SecondsLeft);
            ScreenMessage.Instance.Show("СОЛНЦЕ САДИТСЯ",
                $"Ворота закроются через {left} {Seconds(left)}.\nВозвращайся в хаб: ночью Лабиринт охотится.", false);
            // Hidden six unscaled seconds later, unless death clears the timer first.
            hideWarningAt = Time.unscaledTime + 6f;
        }
        if (hideWarningAt > 0f && Time.unscaledTime > hideWarningAt)
        {
            hideWarningAt = -1f;
            ScreenMessage.Instance.Hide();
        }
    }

    /// <summary>
    /// Death ordered from outside, with the caller's own words - a spike pit,
    /// for one.
    /// </summary>
    public void Kill(string title, string body)
    {
        // Repeat kills while already dead are ignored.
        if (dead || player == null || ScreenMessage.Instance == null) return;
        Die(title, body);
    }

    private void PullOutOfDoorway(MazeGates gates)
    {
        CharacterController body = player.GetComponent<CharacterController>();
        // A CharacterController overrides direct moves of its transform, so it is switched off for
        // the pull.
        body.enabled = false;
        gates.PullOutOfDoorway(player.transform);
        body.enabled = true;
    }

    private void Die(string title, string body)
    {
        dead = true;
        diedAt = Time.unscaledTime;
        // A pending warning timer would otherwise hide the death message.
        hideWarningAt = -1f;
        if (tools != null) tools.DropAt(player.transform.position);
        if (Arsenal.Instance != null) Arsenal.Instance.Lose();
        Tally.Died();
        // Tools drop at the spot of death before the controller freezes.
        player.enabled = false;
        ScreenMessage.Instance.Show(title,
            body + "\n\n<size=75%>Нажми E или кликни, чтобы очнуться в хабе</size>", true);
    }

    private void Respawn()
    {
        // Looked up once and cached; without a network the wake still happens locally.
        if (network == null) network = FindAnyObjectByType<HubNetwork>();
        if (network != null) network.SendWake();
        dead = false;
        // Re-enabled before Respawn so the controller is active when it runs.
        player.enabled = true;
        player.Respawn();
        ScreenMessage.Instance.Hide();
    }

    private static string Seconds(int n)
    {
        // Russian plurals: 1, 21, 101 take this form, but 11 does not.
        if (n % 10 == 1 && n % 100 != 11) return "секунду";
        int lastDigit = n % 10;
        // 2–4, 22–24 take the second form; 12–14 and the rest take the third.
        return lastDigit >= 2 && lastDigit <= 4 && (n % 100 < 12 || n % 100 > 14)
            ? "секунды" : "секунд";
    }

    private static bool WakePressed()
    {
        // Any device may be absent; each is checked for null.
        Keyboard keyboard = Keyboard.current;
        Mouse mouse = Mouse.current;
        Gamepad gamepad = Gamepad.current;
        return (keyboard != null && (keyboard.eKey.wasPressedThisFrame
                || keyboard.spaceKey.wasPressedThisFrame || keyboard.enterKey.wasPressedThisFrame))
            || (mouse != null && mouse.leftButton.wasPressedThisFrame)
            || (gamepad != null && gamepad.buttonSouth.wasPressedThisFrame);
    }

    private void BuildVeil()
    {
        GameObject canvasObject = new GameObject("DeathVeil", typeof(Canvas));
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Drawn over screen-overlay canvases with a lower sorting order.
        canvas.sortingOrder = 9;

        GameObject imageObject = new GameObject("Veil", typeof(RectTransform), typeof(Image));
        imageObject.transform.SetParent(canvasObject.transform, false);
        RectTransform rect = (RectTransform)imageObject.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Anchors span the whole canvas, so the veil covers the full screen.
        rect.offsetMin = rect.offsetMax = Vector2.zero;

        veil = imageObject.GetComponent<Image>();
        // The veil lets UI clicks pass through it.
        veil.raycastTarget = false;
        veil.enabled = false;
    }
}
