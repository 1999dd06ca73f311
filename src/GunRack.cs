using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Стойка оружейной: на ней висит ствол своего вида, пока его не сняли.
/// </summary>
public class GunRack : MonoBehaviour
{
    public static readonly List<GunRack> All = new();

    [SerializeField] int slot;
    [SerializeField] Gun.Kind kind;

    public int Slot => slot;
    public Gun.Kind Kind => kind;
    public bool Hanging => throw new System.NotImplementedException();
    public Vector3 Center => throw new System.NotImplementedException();
    public void Show(bool hanging, bool near) => throw new System.NotImplementedException();
    public void Countdown(string text) => throw new System.NotImplementedException();
}
