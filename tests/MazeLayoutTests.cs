/*
 * Checks that a maze layout is determined by its seed alone, by writing every cell's walls, east
 * height, zone, enclave and level-1 deck into one string and comparing those strings.
 */
using System.Text;
using Xunit;

public class MazeLayoutTests
{
    static string Plan(MazeLayout maze)
    {
        var plan = new StringBuilder();
        for (int x = 0; x < maze.Size; x++)
            for (int y = 0; y < maze.Size; y++)
                plan.Append((int)maze.EastWall(x, y)).Append((int)maze.NorthWall(x, y)).Append(maze.EastHeight(x, y))
                    .Append((int)maze.ZoneAt(x, y)).Append(maze.Enclave(x, y)).Append(maze.Deck(1, x, y) ? 'd' : '.');
        return plan.ToString();
    }

    [Fact]
    public void OneSeedBuildsOneMaze()
    {
        Assert.Equal(Plan(new MazeLayout(1234)), Plan(new MazeLayout(1234)));
        Assert.NotEqual(Plan(new MazeLayout(1234)), Plan(new MazeLayout(1235)));
    }
}
