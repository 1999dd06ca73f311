/*
 * Plain serializable struct, copied by value, holding one tool's holder, pose and whether it lies
 * loose.
 */
using System;
using UnityEngine;

[Serializable]
public struct SavedTool
{
    public string tool;
    public int holder;
    public Vector3 position;
    public Quaternion rotation;
    public bool lying;
}
