using System;
using UnityEngine;

/// <summary>
/// Passes OnAnimatorIK on to listeners of <see cref="Ik"/>: OnAnimatorIK is called only on the
/// object carrying the Animator.
/// </summary>
public class AnimatorIkRelay : MonoBehaviour {
    private Animator animator;
    public event Action<Animator> Ik;

    private void Awake() => animator = GetComponent<Animator>();

    private void OnAnimatorIK(int layerIndex) {
        // Only layer 0 is passed on, so listeners run once per animation update.
        if (layerIndex == 0) Ik?.Invoke(animator);
    }
}
