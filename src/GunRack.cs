/*
 * A rack holds one gun kind at a slot and adds itself to All while enabled. Whether its gun hangs
 * is decided by Armory.Instance through Hangs(slot), and Show applies that state. The visible gun
 * is a copy made by GunFx in Start. A countdown label, set through Countdown, replaces the gun
 * while it is away.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Стойка оружейной: на ней висит ствол своего вида, пока его не сняли.
/// Снятый ствол стойка прячет и показывает над собой, через сколько он вернётся.
/// </summary>
public class GunRack : MonoBehaviour
{
    public static readonly List<GunRack> All = new();

    /// <summary>
    /// Clearing on subsystem registration drops racks left over from an earlier play session when
    /// domain reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => All.Clear();

    [SerializeField] int slot;
    [SerializeField] Gun.Kind kind;

    Renderer[] renderers;
    GameObject gun;
    TextMeshPro countdown;

    public int Slot => slot;
    public Gun.Kind Kind => kind;
    public bool Hanging => Armory.Instance != null && Armory.Instance.Hangs(slot);
    /// <summary>
    /// Uses the center of the first renderer's bounds, or the rack's position if it has no
    /// renderers.
    /// </summary>
    public Vector3 Center => renderers.Length > 0 ? renderers[0].bounds.center : transform.position;

    void Awake()
    {
        // The renderers are gathered in Awake, before Start adds the gun copy, so Center ignores
        // the gun.
        renderers = GetComponentsInChildren<Renderer>();

        var label = new GameObject("Countdown", typeof(TextMeshPro));
        label.transform.SetParent(transform, false);
        label.transform.position = Center + Vector3.up * 0.6f;
        countdown = label.GetComponent<TextMeshPro>();
        countdown.fontSize = 1.6f;
        countdown.alignment = TextAlignmentOptions.Center;
        countdown.color = new Color(0.94f, 0.89f, 0.81f);
        label.SetActive(false);
    }

    void Start()
    {
        if (GunFx.Instance != null) gun = GunFx.Instance.MakeCopy(kind, transform);
    }

    void OnEnable() => All.Add(this);
    void OnDisable() => All.Remove(this);

    /// <summary>Вешает ствол на место или убирает его; вернувшийся рядом с игроком звякает.</summary>
    public void Show(bool hanging, bool near)
    {
        if (gun != null) gun.SetActive(hanging);
        countdown.gameObject.SetActive(!hanging);
        var fx = GunFx.Instance;
        if (hanging && near && fx != null) fx.Play(fx.Clips?.grab, Center, 0.5f);
    }

    public void Countdown(string text)
    {
        countdown.text = text;
        var cam = Camera.main;
        // LookRotation from the camera toward the label turns the text to face the player.
        if (cam != null) countdown.transform.rotation = Quaternion.LookRotation(countdown.transform.position - cam.transform.position);
    }
}
