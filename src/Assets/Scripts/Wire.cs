using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Сообщения хаба: тип — первый байт, дальше поля в порядке WriteValueSafe.
/// </summary>
public static class Wire
{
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

    public static FastBufferWriter Begin(Msg type, int size) => throw new System.NotImplementedException();
    public static void Write(FastBufferWriter writer, string value) => throw new System.NotImplementedException();
    public static void WriteOptional(FastBufferWriter writer, Vector3? value) => throw new System.NotImplementedException();
    public static bool ReadBool(FastBufferReader reader) => throw new System.NotImplementedException();
    public static byte ReadByte(FastBufferReader reader) => throw new System.NotImplementedException();
    public static int ReadInt(FastBufferReader reader) => throw new System.NotImplementedException();
    public static float ReadFloat(FastBufferReader reader) => throw new System.NotImplementedException();
    public static double ReadDouble(FastBufferReader reader) => throw new System.NotImplementedException();
    public static string ReadString(FastBufferReader reader) => throw new System.NotImplementedException();
    public static Vector3 ReadVector3(FastBufferReader reader) => throw new System.NotImplementedException();
    public static Quaternion ReadQuaternion(FastBufferReader reader) => throw new System.NotImplementedException();
    public static Vector3? ReadOptionalVector3(FastBufferReader reader) => throw new System.NotImplementedException();
    public static bool Finite(Vector3 v) => throw new System.NotImplementedException();
    public static bool Finite(Quaternion q) => throw new System.NotImplementedException();
}
