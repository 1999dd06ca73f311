using UnityEngine;

/// <summary>
/// A climbable face on a trigger volume. Walking into it hands the ladder to the player's
/// controller, which climbs up to <see cref="Top"/> and steps off along <see cref="Out"/>;
/// leaving the volume takes it away again.
/// </summary>
[RequireComponent(typeof(BoxCollider))]
public class Ladder : MonoBehaviour
{
    [SerializeField] private float top;

    public Vector3 Out => transform.forward;

    public float Top => top;

    /// <summary>Sets the height the climb ends at.</summary>
    public void Set(float topHeight) { top = topHeight; }

    private void Reset()
    {
        GetComponent<BoxCollider>().isTrigger = true;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.TryGetComponent(out FirstPersonController player))
        {
            player.Ladder = this;
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.TryGetComponent(out FirstPersonController player) && player.Ladder == this)
        {
            player.Ladder = null;
        }
    }
}
