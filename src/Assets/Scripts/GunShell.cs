using UnityEngine;

/// <summary>
/// Стреляная гильза.
/// </summary>
public class GunShell : MonoBehaviour
{
    public void Throw(Vector3 at, Quaternion rotation, Vector3 velocity, Vector3 spin, float size, Collider ignore) => throw new System.NotImplementedException();
}
