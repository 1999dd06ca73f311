/*
 * Records when each rack's gun was taken, on the shared server clock, and treats the gun as back
 * on its rack once ReturnSeconds have passed, so no timer has to fire. A client predicts Take and
 * Put locally and sends a request. The server's ServerTake and ServerPut update the time and
 * broadcast RackIs, and Apply writes that state back on every peer. Apply also reports to Arsenal
 * when another player got the rack first. Update drives the rack visuals and countdown text from
 * the same timestamps.
 */
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Оружейная в лагере: стойки со стволами. Снятый ствол сам возвращается на стойку
/// через шесть минут; в сети состояние стоек ведёт сервер.
/// </summary>
public class Armory : MonoBehaviour
{
    public const float ReturnSeconds = 360;
    public static Armory Instance { get; private set; }

    /// <summary>
    /// Timestamps that travel in RackIs are compared against this clock on every peer.
    /// </summary>
    static double Clock => DayNightCycle.ServerTime;

    bool Online => network != null && network.Online;

    GunRack[] racks;
    /// <summary>
    /// Time the gun was taken, per slot; NaN means it hangs, and a time older than ReturnSeconds
    /// also counts as hanging.
    /// </summary>
    double[] takenAt;
    /// <summary>
    /// Set while this client waits for the server's answer to its RackTake; Apply uses it to decide
    /// whether to report a refusal.
    /// </summary>
    bool[] asked;
    /// <summary>
    /// The hanging state last shown, so Update calls Show only when it changes; it starts true to
    /// match the NaN in takenAt.
    /// </summary>
    bool[] hanging;
    HubNetwork network;

    void Awake()
    {
        Instance = this;
        var all = GetComponentsInChildren<GunRack>(true);
        racks = new GunRack[all.Length];
        foreach (var r in all)
            if (r.Slot >= 0 && r.Slot < racks.Length) racks[r.Slot] = r;
        takenAt = new double[racks.Length];
        asked = new bool[racks.Length];
        hanging = new bool[racks.Length];
        for (int i = 0; i < racks.Length; i++) { takenAt[i] = double.NaN; hanging[i] = true; }
        network = FindAnyObjectByType<HubNetwork>();
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public int Count => racks.Length;
    public GunRack Rack(int slot) => racks[slot];

    bool Valid(int slot) => slot >= 0 && slot < racks.Length && racks[slot] != null;

    public bool Hangs(int slot)
    {
        // Example: a gun taken at 1000 s hangs again once Clock reaches 1360.
        return Valid(slot) && (double.IsNaN(takenAt[slot]) || Clock >= takenAt[slot] + ReturnSeconds);
    }

    /// <summary>
    /// Seconds until the gun returns, e.g. taken at 1000 with Clock at 1100 gives 260; zero when
    /// the gun hangs or the slot is invalid.
    /// </summary>
    public float Left(int slot) => Valid(slot) && !Hangs(slot) ? (float)(takenAt[slot] + ReturnSeconds - Clock) : 0;

    /// <summary>
    /// Returns the taken rack of this kind with the most time left, or -1 if every matching rack
    /// hangs.
    /// </summary>
    public int EmptyFor(Gun.Kind kind)
    {
        int best = -1;
        for (int i = 0; i < racks.Length; i++)
        {
            if (!Valid(i) || racks[i].Kind != kind || Hangs(i)) continue;
            if (best < 0 || Left(i) > Left(best)) best = i;
        }
        return best;
    }

    public void Take(int slot)
    {
        if (!Hangs(slot)) return;
        takenAt[slot] = Clock; // предсказание, не дожидаясь ответа сервера
        if (!Online) return;
        asked[slot] = true;
        Send(Wire.Msg.RackTake, slot);
    }

    public void Put(int slot)
    {
        if (!Valid(slot) || Hangs(slot)) return;
        takenAt[slot] = double.NaN;
        asked[slot] = false;
        if (Online) Send(Wire.Msg.RackPut, slot);
    }

    void Send(Wire.Msg type, int slot)
    {
        using var writer = Wire.Begin(type, 8);
        // The slot is sent as one byte, so only slots 0–255 arrive intact.
        writer.WriteValueSafe((byte)slot);
        network.Send(writer);
    }

    public void ServerTake(int player, int slot)
    {
        if (!Valid(slot)) return;
        if (!Hangs(slot)) // ствол уже снят: просившему отвечаем текущим состоянием стойки
        {
            using var deny = Wire.Begin(Wire.Msg.RackIs, 24);
            WriteState(deny, slot, 0);
            network.SendTo(player, deny);
        }
        else
        {
            // The first request wins; the broadcast carries the taker's id so the requester can
            // tell whether it won.
            takenAt[slot] = Clock;
            Tell(slot, player);
        }
    }

    public void ServerPut(int player, int slot)
    {
        if (!Valid(slot) || Hangs(slot)) return;
        takenAt[slot] = double.NaN;
        Tell(slot, player);
    }

    /// <summary>
    /// A newly joined player is sent only the racks whose gun is taken, since hanging racks already
    /// match the NaN every Armory starts with in Awake.
    /// </summary>
    public void Welcome(int player)
    {
        for (int i = 0; i < racks.Length; i++)
        {
            if (!Valid(i) || Hangs(i)) continue;
            using var writer = Wire.Begin(Wire.Msg.RackIs, 24);
            WriteState(writer, i, 0);
            network.SendTo(player, writer);
        }
    }

    void Tell(int slot, int by)
    {
        using var writer = Wire.Begin(Wire.Msg.RackIs, 24);
        WriteState(writer, slot, by);
        network.SendToAll(writer, false, -1);
    }

    /// <summary>
    /// The field order must match Apply: a byte slot, a double time, then an int player id.
    /// </summary>
    void WriteState(FastBufferWriter writer, int slot, int by)
    {
        writer.WriteValueSafe((byte)slot);
        writer.WriteValueSafe(takenAt[slot]);
        writer.WriteValueSafe(by);
    }

    public void Apply(FastBufferReader reader)
    {
        int slot = Wire.ReadByte(reader);
        double at = Wire.ReadDouble(reader);
        int by = Wire.ReadInt(reader);
        if (!Valid(slot)) return;
        takenAt[slot] = at;
        // Only a client that asked goes further; a RackIs for a rack it did not request just
        // updates the time.
        if (!asked[slot]) return;
        asked[slot] = false;
        // If the reply names someone other than the local player, for example the 0 a denial
        // writes while the local id is nonzero, Arsenal is told the request was refused.
        if (by != network.LocalId && Arsenal.Instance != null) Arsenal.Instance.Refused(slot);
    }

    void Update()
    {
        // Headless builds have no camera or visuals to update.
        if (Application.isBatchMode) return;
        Vector3 eye = Camera.main != null ? Camera.main.transform.position : transform.position;
        for (int i = 0; i < racks.Length; i++)
        {
            if (!Valid(i)) continue;
            bool hanging = Hangs(i);
            if (hanging != this.hanging[i])
            {
                this.hanging[i] = hanging;
                // The second argument is true when the rack is within 20 units of the camera,
                // checked on squared distance.
                racks[i].Show(hanging, (racks[i].Center - eye).sqrMagnitude < 20f * 20f);
            }
            if (!hanging)
            {
                // Rounds up and then formats m:ss, e.g. 125.3 s left shows "2:06".
                int left = Mathf.CeilToInt(Left(i));
                racks[i].Countdown($"{left / 60}:{left % 60:00}");
            }
        }
    }
}
