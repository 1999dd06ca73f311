using UnityEngine;

/// <summary>
/// Магнитофон.
/// </summary>
public class Boombox : MonoBehaviour
{
    public static Boombox Instance { get; private set; }
    public static bool Muted { get; private set; }
    public bool Playing => throw new System.NotImplementedException();
    public float Beat => throw new System.NotImplementedException();
    public float Radius => throw new System.NotImplementedException();
    public Vector3 SoundPosition => throw new System.NotImplementedException();
    public float FadeSeconds => throw new System.NotImplementedException();
    public float LoudnessAt(Vector3 listener) => throw new System.NotImplementedException();
    public void Sync(double since) => throw new System.NotImplementedException();
}
