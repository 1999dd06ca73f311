/*
 * Plain serializable struct, copied by value, holding one tag's seed, kind and its orientation on
 * a surface.
 */
using System;
using UnityEngine;

[Serializable]
public struct SavedTag
{
    public int seed;
    public int kind;
    public Vector3 point;
    public Vector3 normal;
    public float angle;
}
