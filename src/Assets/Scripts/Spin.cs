using UnityEngine;

public class Spin : MonoBehaviour
{
    Vector3 axis;
    float degreesPerSecond;
    Quaternion home;

    public void Set(Vector3 around, float speed)
    {
        axis = around;
        degreesPerSecond = speed;
        home = transform.rotation;
    }

    void Start()
    {
        // Scenery only for humans — turning every pickup on every server every frame is waste.
        if (Application.isBatchMode) { enabled = false; }
    }

    void Update()
    {
        if (Vector3.Distance(transform.position, Camera.main != null ? Camera.main.transform.position : transform.position) > 120f) return;
        transform.rotation = Quaternion.AngleAxis((float)(DayNightCycle.ServerTime * degreesPerSecond % 360d), axis) * home;
    }
}
