using UnityEngine;

/// <summary>
/// Ветер над лагерем: направление и порывы, которые бегут по нему.
/// </summary>
public class GlobalWind : MonoBehaviour
{
    public static GlobalWind Instance { get; private set; }
    public Vector3 Direction => throw new System.NotImplementedException();
    public float Gustiness => throw new System.NotImplementedException();
    public float GustAt(Vector3 position) => throw new System.NotImplementedException();
}
