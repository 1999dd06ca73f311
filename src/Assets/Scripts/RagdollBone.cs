using UnityEngine;

// Passes a ragdoll bone's collisions on to its owner.
public class RagdollBone : MonoBehaviour
{
    public Ragdoll Owner;

    private void OnCollisionEnter(Collision collision)
    {
        if (Owner != null) Owner.Hit(collision);
    }
}
