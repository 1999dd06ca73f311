using System;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Сообщения хаба: тип — первый байт, дальше поля в порядке WriteValueSafe.
/// </summary>
public static class Wire
{
    /// <summary>
    /// The numeric value is the type byte on the wire. Inserting a name shifts every later value up
    /// to Mobs, which is pinned at 128.
    /// </summary>
    public enum Msg : byte
    {
        Where, Welcome, Refused, Ping, Pong, Clock, Leave, Hero, HeroIs, Pose, PoseOf, Health, Hurt,
        Take, Drop, ToolIs, Swing, SwingBy, Arms, ArmsOf, Compass, CompassOf, Shot, ShotBy, Play, Stop,
        Deja, DejaDrop, DejaIs, Stash, Forge, Bank, Tag, TagBy, Release, Wake, Fell, Whirl, WhirlBy,
        Fling, FlingBy, Harm, Ride, Riding, GetOff, MountIs, Summon, Maze, Machines, MachineIs,
        WantMachines, Trip, Work, Noise, WantWood, Chop, Gather, Feed, TreeIs, PileIs, Woods, Wood,
        HearthIs, RackIs, RackTake, RackPut,
        Mobs = 128, MobEvents, Note
    }

    // As far as a message may grow: the transport's MaxPayloadSize (HubNetwork.Awake).
    public const int MaxSize = 65536;

    /// <summary>
    /// Писатель сообщения с уже записанным типом; size — первая прикидка, дальше он растёт.
    /// </summary>
    public static FastBufferWriter Begin(Msg type, int size)
    {
        // Allocator.Temp: the writer is only good for the current frame.
        var writer = new FastBufferWriter(size, Allocator.Temp, MaxSize);
        writer.WriteValueSafe((byte)type);
        return writer;
    }

    /// <summary>
    /// Строка: длина в байтах UTF-8, потом сами байты; null уходит пустой.
    /// </summary>
    public static void Write(FastBufferWriter writer, string value)
    {
        // Null goes out as length zero and reads back as "", not null.
        var bytes = Encoding.UTF8.GetBytes(value ?? "");
        // The count is in bytes, not chars: "é" writes 2.
        writer.WriteValueSafe(bytes.Length);
        writer.WriteBytesSafe(bytes);
    }

    public static void WriteOptional(FastBufferWriter writer, Vector3? value)
    {
        // A presence flag first; the vector follows only when present, as ReadOptionalVector3
        // expects.
        writer.WriteValueSafe(value.HasValue);
        if (value.HasValue)
        {
            writer.WriteValueSafe(value.Value);
        }
    }

    public static bool ReadBool(FastBufferReader reader) => Read<bool>(reader);
    public static byte ReadByte(FastBufferReader reader) => Read<byte>(reader);
    public static int ReadInt(FastBufferReader reader) => Read<int>(reader);
    public static float ReadFloat(FastBufferReader reader) => Read<float>(reader);
    public static double ReadDouble(FastBufferReader reader) => Read<double>(reader);

    static T Read<T>(FastBufferReader reader) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
    {
        reader.ReadValueSafe(out T value);
        return value;
    }

    /// <summary>
    /// Длина, которой не хватает сообщения или которая меньше нуля, — OverflowException, как у короткого сообщения.
    /// </summary>
    public static string ReadString(FastBufferReader reader)
    {
        var length = ReadInt(reader);
        // Checked against the bytes left before allocating, so a bogus length never sizes the
        // array.
        if (length < 0 || length > reader.Length - reader.Position)
        {
            throw new OverflowException("Строка длиннее сообщения");
        }
        var bytes = new byte[length];
        reader.ReadBytesSafe(ref bytes, length);
        return Encoding.UTF8.GetString(bytes);
    }

    public static Vector3 ReadVector3(FastBufferReader reader)
    {
        reader.ReadValueSafe(out Vector3 value);
        return value;
    }

    public static Quaternion ReadQuaternion(FastBufferReader reader)
        => new Quaternion(ReadFloat(reader), ReadFloat(reader), ReadFloat(reader), ReadFloat(reader));

    public static Vector3? ReadOptionalVector3(FastBufferReader reader) => ReadBool(reader) ? ReadVector3(reader) : null;

    public static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

    /// <summary>
    /// Части кватерниона берутся так, как он ложится в сообщение: x, y, z, w.
    /// </summary>
    public static bool Finite(Quaternion q)
    {
        using var writer = new FastBufferWriter(16, Allocator.Temp);
        writer.WriteValueSafe(q);
        // Sixteen bytes, four floats: read back as a Vector3 (x, y, z) and then w.
        using var reader = new FastBufferReader(writer.ToArray(), Allocator.Temp);
        return Finite(ReadVector3(reader)) && float.IsFinite(ReadFloat(reader));
    }
}
