/*
 * Plain serializable containers for per-character state and shared world state. WorldData nests
 * SavedMount, SavedMonsters and Saved types defined inside other classes. Field initializers give
 * new instances empty arrays and non-null nested objects rather than nulls.
 */
using System;
using UnityEngine;

[Serializable]
public class CharacterData
{
    public int v = 1;
    public int number;
    /// <summary>
    /// Starts at -1, while the other int fields here default to 0.
    /// </summary>
    public int hero = -1;
    public string name = "";
    public bool placed;
    public Vector3 position;
    public float yaw;
    public float health = 100f;
    public string tool = "";
    public DejaKey[] deja = Array.Empty<DejaKey>();
    public int mazeSeed;
    public bool inMaze;
    public bool dead;
    public bool rides;
    public float rideSeconds;
    public int wood;
}

[Serializable]
public class WorldData
{
    public int v = 1;
    /// <summary>
    /// Starts at 1, so a new WorldData never holds 0 here.
    /// </summary>
    public int nextNumber = 1;
    public int stash;
    public bool forged;
    public AccountNumber[] numbers = Array.Empty<AccountNumber>();
    public SavedTool[] tools = Array.Empty<SavedTool>();
    public SavedDeja[] deja = Array.Empty<SavedDeja>();
    public SavedTag[] tags = Array.Empty<SavedTag>();
    public SavedMonsters monsters = new SavedMonsters();

    public SavedMount mount = new SavedMount();

    public MazeMachines.Saved machines = new MazeMachines.Saved();

    public Firewood.Saved firewood = new Firewood.Saved();
    public Hearth.Saved hearth = new Hearth.Saved();
}

[Serializable]
public class SavedMount
{
    public bool away;
    public Vector3 position;
    public float yaw;
}

[Serializable]
public class SavedMonsters
{
    public int seed;
    /// <summary>
    /// Empty rather than null by default, so a new instance can be iterated without a null check.
    /// </summary>
    public SavedMonster[] alive = Array.Empty<SavedMonster>();
}
