using UnityEngine;

/// <summary>
/// Стреляная гильза: вылетает из окна затвора, звякает о то, во что упала,
/// и через несколько секунд пропадает, возвращаясь в запас GunFx.
/// </summary>
public class GunShell : MonoBehaviour
{
    Rigidbody body;
    Collider own;
    Collider ignored;
    float size;
    float thrownAt;

    void Awake()
    {
        body = GetComponent<Rigidbody>();
        own = GetComponent<Collider>();
    }

    /// <summary>
    /// Shells are reused, so the previous ignore pair is restored first; otherwise a shell would
    /// stay blind to every earlier owner's collider.
    /// </summary>
    public void Throw(Vector3 at, Quaternion rotation, Vector3 velocity, Vector3 spin, float size, Collider ignore)
    {
        this.size = size;
        // Lifetime counts from the latest throw, so a reused shell gets its full life again.
        thrownAt = Time.time;
        transform.SetPositionAndRotation(at, rotation);
        gameObject.SetActive(true);
        // Only now: activating a collider drops the pairs it ignores.
        if (ignored != null) Physics.IgnoreCollision(own, ignored, false);
        ignored = ignore;
        if (ignore != null) Physics.IgnoreCollision(own, ignore);
        body.linearVelocity = velocity;
        body.angularVelocity = spin;
    }

    void OnCollisionEnter(Collision collision)
    {
        // Fires on every new contact, so each bounce sounds, scaled by impact speed and shell
        // size.
        if (GunFx.Instance != null) GunFx.Instance.Clink(transform.position, collision.relativeVelocity.magnitude, size);
    }

    void Update()
    {
        if (Time.time - thrownAt > GunFx.ShellLife) gameObject.SetActive(false);
    }
}
