/*
 * Plain serializable struct, copied by value, holding one monster's id, pose and remaining health.
 */
using System;
using UnityEngine;

[Serializable]
public struct SavedMonster
{
    public int id;
    public Vector3 position;
    public float yaw;
    public float health;
}
