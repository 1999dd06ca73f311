using UnityEngine;

/// <summary>
/// Выбор героя.
/// </summary>
public class HeroSelect : MonoBehaviour
{
}
