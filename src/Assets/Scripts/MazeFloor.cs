using UnityEngine;

public class MazeFloor : MonoBehaviour
{
    public static string SurfaceAt(Vector3 point)
    {
        // Before the ground is built, say concrete.
        return MazeGround.Current == null ? "concrete" : MazeGround.Current.Surface(point.x, point.z);
    }
}
