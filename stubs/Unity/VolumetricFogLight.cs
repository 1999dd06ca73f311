// Stand-in for a third-party volumetric fog asset's light component (not Unity's own, and not to be had here):
// DejaVuShard only adds it to a light, and it draws nothing.
using UnityEngine;

public class VolumetricFogLight : MonoBehaviour
{
}
