using UnityEngine;

/// <summary>
/// Hand anchor: where a held item's grip sits and which way the hand closes around it.
/// </summary>
public struct HandGrip
{
    public Vector3 point;   // where the held item's grip sits
    public Vector3 fingers; // direction the hand closes around the handle
    public Vector3 palm;    // direction the palm faces, orthogonalized

    public HandGrip(Vector3 point, Vector3 fingers, Vector3 palm)
    {
        this.point = point;
        this.fingers = fingers.normalized;
        // Projecting onto the plane normal to the fingers keeps the palm perpendicular to them; a
        // palm parallel to the fingers projects to zero and stays zero.
        this.palm = Vector3.ProjectOnPlane(palm, this.fingers).normalized;
    }

    // Offsets of the main hand on a gun's grip.
    static readonly float GripRise = -0.04f;
    static readonly float GripBack = 0f;
    static readonly float GripSlant = 0.12f; // the fingers tip off the barrel axis, downward

    /// <summary>Anchor for a hand on a gun. The main hand sits on the grip; a supporting
    /// hand sits at the support point (or a quarter metre down the barrel), posed one way
    /// for the Sniper class and another for every other class.</summary>
    public static HandGrip OnGun(Transform gun, Transform support, Gun.Class type,
        bool leftHand, bool supporting)
    {
        Vector3 dir = gun.forward, up = gun.up, side = gun.right;
        // The main hand's palm faces +right for the left hand and -right for the right, so either
        // hand closes on the grip from its own side.
        if (!supporting)
            return new HandGrip(gun.position + up * GripRise - dir * GripBack, dir - up * GripSlant,
                leftHand ? side : -side);
        // With no support transform the hand falls back to 0.25 m along the gun's forward axis
        // from its origin.
        Vector3 sp = support != null ? support.position : gun.position + dir * 0.25f;
        if (type == Gun.Class.Sniper)
            return new HandGrip(sp - up * 0.02f, dir - up * 0.90f, side * 0.8f + up * 0.6f);
        return new HandGrip(sp - up * 0.025f, side * 0.75f + dir * 0.55f, up);
    }

    /// <summary>
    /// Anchor for a carried handle: fingers close along `face`; the palm is head x face
    /// for the left hand and face x head for the right.
    /// </summary>
    public static HandGrip OnHandle(Vector3 at, Vector3 head, Vector3 face, bool leftHand)
        => new HandGrip(at, face, leftHand ? Vector3.Cross(head, face) : Vector3.Cross(face, head));
}
