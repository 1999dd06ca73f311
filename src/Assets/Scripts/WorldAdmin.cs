using System;
using UnityEngine;

/// <summary>
/// Пульт оператора мирового сервера.
/// </summary>
public class WorldAdmin : MonoBehaviour
{
    [Serializable]
    public class Status
    {
        public int world;
        public bool ready;
        public int version;
        public double savedAgo;
        public string saveError;
        public int saveFailures;
        public int characterSaves;
        public int characterFailures;
        public double worldTime;
        public float hour;
        public bool day;
        public float secondsLeft;
        public int mazeDay;
        public int mazeSeed;
        public int mazeStanding;
        public int knownPlayers;
        public int stash;
        public bool forged;
        public int power;
        public int dejaCarried;
        public int dejaHanging;
        public int dejaBanked;
        public int tags;
        public PlayerInfo[] players;
        public ToolInfo[] tools;
        public MonsterInfo[] monsters;
        public BarredInfo[] barred;
    }

    [Serializable]
    public class PlayerInfo
    {
        public int number;
        public string account;
        public string name;
        public int hero;
        public string heroName;
        public bool online;
        public float awaySeconds;
        public float health;
        public bool dead;
        public byte life;
        public bool placed;
        public Vector3 position;
        public bool inMaze;
        public int rtt;
        public string tool;
        public int deja;
        public bool power;
    }

    [Serializable]
    public class ToolInfo
    {
        public string tool;
        public int holder;
        public bool playing;
    }

    [Serializable]
    public class MonsterInfo
    {
        public string kind;
        public string name;
        public int day;
        public int night;
    }

    [Serializable]
    public class BarredInfo
    {
        public string account;
        public float secondsLeft;
    }
}
