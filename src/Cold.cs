using UnityEngine;

/// <summary>
/// Холод после ночи без огня.
/// </summary>
public class Cold : MonoBehaviour
{
    public static Cold Instance { get; private set; }
    public float Frost { get; private set; }
}
