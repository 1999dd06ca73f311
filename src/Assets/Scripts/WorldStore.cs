using System.Threading.Tasks;

/// <summary>
/// База мира: мир и персонажи игроков.
/// </summary>
public class WorldStore
{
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

    public string Where => throw new System.NotImplementedException();
    public static WorldStore Open() => throw new System.NotImplementedException();
    public Task<WorldRecord> LoadWorld(int worldId) => throw new System.NotImplementedException();
    public Task<int> SaveWorld(WorldRecord record) => throw new System.NotImplementedException();
    public Task<CharacterRecord> LoadCharacter(string accountId) => throw new System.NotImplementedException();
    public Task<int> SaveCharacter(CharacterRecord record) => throw new System.NotImplementedException();
}
