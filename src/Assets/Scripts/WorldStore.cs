/*
 * Stores the world and player characters in PostgreSQL through Npgsql. Each world row is keyed by
 * id and each character row by account, and each row holds jsonb data plus a version number. Open
 * turns DATABASE_URL, or the local default, into a data source. The Load methods read the first
 * matching row and deserialize it with JsonUtility, returning null when there is none. The Save
 * methods insert at version 0 or update only a row of the same version, return the new version,
 * and throw otherwise. Every statement runs through Query, which creates the tables on first use.
 */
using System;
using System.Threading.Tasks;
using Npgsql;
using UnityEngine;

/// <summary>
/// База мира: мир и персонажи игроков.
/// </summary>
public class WorldStore
{
    /// <summary>
    /// The version is the one the row held when loaded, and 0 means never saved. The version a Save
    /// returns must be written back here before the next Save, or the update matches no row and
    /// throws.
    /// </summary>
    public class WorldRecord
    {
        public int id;
        public int version;
        public double worldTime;
        public int mazeSeed;
        public WorldData state;
    }

    public class CharacterRecord
    {
        public string accountId;
        public int version;
        public CharacterData data;
    }

    // A server on this machine, unless DATABASE_URL names another.
    const string Local = "postgres://postgres@127.0.0.1:5432/glade";

    // The tables in their plainest form, made when missing.
    const string Schema =
        "create table if not exists worlds (id integer primary key, version integer not null, " +
        "world_time double precision not null, maze_seed integer not null, state jsonb not null);" +
        "create table if not exists characters (account_id text primary key, version integer not null, data jsonb not null);";

    NpgsqlDataSource source;
    /// <summary>
    /// Becomes true once the schema statement has run, so later queries skip it.
    /// </summary>
    bool created;

    /// <summary>
    /// Host, port and database, for logs; it holds no user name or password.
    /// </summary>
    public string Where { get; private set; }

    public static WorldStore Open()
    {
        var url = new Uri(Environment.GetEnvironmentVariable("DATABASE_URL") ?? Local);
        // Splitting at most once keeps any ':' inside the password.
        string[] user = url.UserInfo.Split(':', 2);
        var settings = new NpgsqlConnectionStringBuilder
        {
            Host = url.Host,
            Port = url.IsDefaultPort ? 5432 : url.Port,
            Database = url.AbsolutePath.Trim('/'),
            Username = Uri.UnescapeDataString(user[0]),
            Password = user.Length > 1 ? Uri.UnescapeDataString(user[1]) : null
        };
        return new WorldStore
        {
            source = NpgsqlDataSource.Create(settings),
            Where = $"{settings.Host}:{settings.Port}/{settings.Database}"
        };
    }

    /// <summary>
    /// When no row has this id, Query returns default and the result is null. The ::text cast lets
    /// GetString read the jsonb column.
    /// </summary>
    public Task<WorldRecord> LoadWorld(int worldId) => Query(row => new WorldRecord
    {
        id = worldId,
        version = row.GetInt32(0),
        worldTime = row.GetDouble(1),
        mazeSeed = row.GetInt32(2),
        state = JsonUtility.FromJson<WorldData>(row.GetString(3))
    }, "select version, world_time, maze_seed, state::text from worlds where id = @key", ("key", worldId));

    /// <summary>
    /// At version 0 the insert writes version 1 and returns 1. If the id already exists, "do
    /// nothing" returns no row and Save throws. At version 3 the update matches only a row still at
    /// 3, writes 4 and returns 4.
    /// </summary>
    public Task<int> SaveWorld(WorldRecord record) => Save($"world {record.id}", record.version,
        "insert into worlds values (@key, 1, @time, @seed, @json::jsonb) on conflict do nothing returning version",
        "update worlds set version = version + 1, world_time = @time, maze_seed = @seed, state = @json::jsonb " +
        "where id = @key and version = @version returning version",
        ("key", record.id), ("time", record.worldTime), ("seed", record.mazeSeed), ("json", JsonUtility.ToJson(record.state)));

    public Task<CharacterRecord> LoadCharacter(string accountId) => Query(row => new CharacterRecord
    {
        accountId = accountId,
        version = row.GetInt32(0),
        data = JsonUtility.FromJson<CharacterData>(row.GetString(1))
    }, "select version, data::text from characters where account_id = @key", ("key", accountId));

    public Task<int> SaveCharacter(CharacterRecord record) => Save($"the character of {record.accountId}", record.version,
        "insert into characters values (@key, 1, @json::jsonb) on conflict do nothing returning version",
        "update characters set version = version + 1, data = @json::jsonb where account_id = @key and version = @version returning version",
        ("key", record.accountId), ("json", JsonUtility.ToJson(record.data)));

    // A record never saved (version 0) is inserted, any other replaces the stored one of its version;
    // either way the row's new version comes back, and anything else is refused.
    async Task<int> Save(string what, int version, string insert, string update, params (string name, object value)[] values)
    {
        // The version parameter is appended for the update's @version. No returned row reads as 0,
        // which is treated as refused.
        int stored = await Query(row => row.GetInt32(0), version == 0 ? insert : update, [.. values, ("version", version)]).ConfigureAwait(false);
        return stored > 0 ? stored
            : throw new InvalidOperationException($"{what} was saved elsewhere since version {version}; not saved");
    }

    // Runs the statement on a worker thread (the main thread may be waiting on it, as on quit) once the
    // tables are there, and reads its first row, if any.
    Task<T> Query<T>(Func<NpgsqlDataReader, T> read, string sql, params (string name, object value)[] values) => Task.Run(async () =>
    {
        if (!created)
        {
            await using NpgsqlCommand schema = source.CreateCommand(Schema);
            await schema.ExecuteNonQueryAsync();
            created = true;
        }
        await using NpgsqlCommand command = source.CreateCommand(sql);
        foreach ((string name, object value) in values) command.Parameters.AddWithValue(name, value);
        await using NpgsqlDataReader row = await command.ExecuteReaderAsync();
        // When there is no row, default(T) comes back: null for the records and 0 for Save's int.
        return await row.ReadAsync() ? read(row) : default;
    });
}
