/*
 * Holds two ints, seed and index, together as one serializable value.
 */
using System;

[Serializable]
public struct DejaKey
{
    public int seed;
    public int index;
}
