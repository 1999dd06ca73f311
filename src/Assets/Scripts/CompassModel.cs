using UnityEngine;

/// <summary>
/// Модель компаса: корпус и стрелка.
/// </summary>
public class CompassModel
{
    public GameObject Root { get; private set; }
    public static CompassModel Plain(Transform parent) => throw new System.NotImplementedException();
    public static CompassModel DejaVu(Transform parent) => throw new System.NotImplementedException();
    public void North(float stride, float delta) => throw new System.NotImplementedException();
    public void Seek(Vector3 from, float stride, float delta) => throw new System.NotImplementedException();
    public void AddHalo(float width, float offset, float brightness) => throw new System.NotImplementedException();
}
