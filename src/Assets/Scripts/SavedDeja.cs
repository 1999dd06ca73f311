/*
 * Plain serializable struct, copied by value, holding one deja's seed, index, holder and placement
 * state.
 */
using System;
using UnityEngine;

[Serializable]
public struct SavedDeja
{
    public int seed;
    public int index;
    public int holder;
    public bool banked;
    public bool moved;
    public Vector3 at;
}
