using UnityEngine;

/// <summary>
/// One Spore Mushroom bounce pad. Carries the bounce height for this mushroom.
/// </summary>
[DisallowMultipleComponent]
public class SporeMushroomBoost : MonoBehaviour
{
    /// <summary>
    /// Limited to between 1 and 5 times the normal jump height by the Range attribute.
    /// </summary>
    [Tooltip("Bounce height for THIS mushroom, as a multiple of the player's normal jump height.")]
    [Range(1f, 5f)]
    public float heightMultiplier = 3f;
}
