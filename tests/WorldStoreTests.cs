using System;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

// Against the PostgreSQL that DATABASE_URL names (.ci/postgres starts one); fresh ids each run.
public class WorldStoreTests
{
    readonly WorldStore store = WorldStore.Open();
    readonly int world = System.Random.Shared.Next(1000, int.MaxValue);
    readonly string account = "device-" + Guid.NewGuid();

    [Fact]
    public async Task WorldAndCharacterComeBackAsSaved()
    {
        var saved = new WorldStore.WorldRecord
        {
            id = world, worldTime = 86400.25, mazeSeed = 19,
            state = new WorldData { nextNumber = 3, stash = 7, forged = true,
                numbers = new[] { new AccountNumber { account = account, number = 2 } },
                tags = new[] { new SavedTag { seed = 19, kind = 2, point = new Vector3(1, 2, 3), angle = 0.5f } } }
        };
        saved.version = await store.SaveWorld(saved);
        Assert.Equal(2, saved.version = await store.SaveWorld(saved));
        WorldStore.WorldRecord loaded = await store.LoadWorld(world);
        Assert.Equal((2, 86400.25, 19), (loaded.version, loaded.worldTime, loaded.mazeSeed));
        Assert.Equal(JsonUtility.ToJson(saved.state), JsonUtility.ToJson(loaded.state));
        Assert.Equal(account, loaded.state.numbers[0].account);

        var hero = new WorldStore.CharacterRecord
        {
            accountId = account,
            data = new CharacterData { number = 2, hero = 1, name = "Ёжик", placed = true, position = new Vector3(4, 0.5f, -6),
                deja = new[] { new DejaKey { seed = 19, index = 3 } }, wood = 4 }
        };
        Assert.Equal(1, hero.version = await store.SaveCharacter(hero));
        WorldStore.CharacterRecord back = await store.LoadCharacter(account);
        Assert.Equal(1, back.version);
        Assert.Equal(JsonUtility.ToJson(hero.data), JsonUtility.ToJson(back.data));
        Assert.Equal(("Ёжик", new Vector3(4, 0.5f, -6)), (back.data.name, back.data.position));
    }

    [Fact]
    public async Task StaleVersionIsRefused()
    {
        var first = new WorldStore.WorldRecord { id = world, state = new WorldData() };
        await store.SaveWorld(first);
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveWorld(first));
        var hero = new WorldStore.CharacterRecord { accountId = account, data = new CharacterData() };
        hero.version = await store.SaveCharacter(hero);
        await store.SaveCharacter(hero);
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveCharacter(hero));
    }

    [Fact]
    public async Task MissingLoadsAsNull()
    {
        Assert.Null(await store.LoadWorld(world));
        Assert.Null(await store.LoadCharacter(account));
    }
}
