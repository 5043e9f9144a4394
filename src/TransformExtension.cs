/*
 * Extension methods that return a Transform to its identity pose, either relative to its parent or
 * in world space.
 */
using UnityEngine;

public static class TransformExtension{
    public static void ResetLocal(this Transform transform) {
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        transform.localScale = Vector3.one;
    } // resetLocal
    
    /// <summary>
    /// Scale is left alone, since only localScale can be set directly.
    /// </summary>
    public static void ResetWorld(this Transform transform) {
        transform.position = Vector3.zero;
        transform.rotation = Quaternion.identity;
    } // resetWorld
} // TransformExtension
