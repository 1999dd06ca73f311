using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class EngineMathTests
{
    [Fact]
    public void RotationsTurnLikeTheEngine()
    {
        Assert.True(Quaternion.Euler(0, 90, 0) * Vector3.forward == Vector3.right);
        Assert.True(Quaternion.Euler(90, 0, 0) * Vector3.forward == Vector3.down);
        Assert.True(Quaternion.Euler(90, 0, 90) * Vector3.right == Vector3.forward); // z first, then x, then y
        Assert.True(Quaternion.LookRotation(new Vector3(1, 0, 1)) == Quaternion.Euler(0, 45, 0));
        Assert.True(Vector3.Distance(Quaternion.Euler(-30, 200, 10).eulerAngles, new Vector3(330, 200, 10)) < 0.01f);
    }

    enum Kind { Log, Stone, Gun }

    [Serializable]
    class Item
    {
        public string name;
        public Kind kind;
        public Vector3 at;
    }

    [Serializable]
    class Save
    {
        public List<Item> items = new List<Item>();
        public int[] counts;
        [SerializeField] long secret;
        public int Shown { get; set; }
        public Save(long secret) { this.secret = secret; }
        Save() { }
        public long Secret => secret;
    }

    [Fact]
    public void JsonKeepsFieldsNotProperties()
    {
        var save = new Save(42) { Shown = 3, counts = new[] { 1, 2 } };
        save.items.Add(new Item { name = "Ёлка \"1\"\n", kind = Kind.Gun, at = new Vector3(1, 2.5f, -3) });
        string json = JsonUtility.ToJson(save);
        Assert.Contains("\"kind\":2", json);
        Assert.DoesNotContain("Shown", json);
        var back = JsonUtility.FromJson<Save>(json);
        Assert.Equal((42L, 0, "Ёлка \"1\"\n", Kind.Gun), (back.Secret, back.Shown, back.items[0].name, back.items[0].kind));
        Assert.True(back.items[0].at == new Vector3(1, 2.5f, -3));
        Assert.Equal(new[] { 1, 2 }, back.counts);
        Assert.Throws<ArgumentException>(() => JsonUtility.FromJson<Save>("{\"items\":["));
    }
}
