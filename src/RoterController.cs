/*
 * Spins the object by rebuilding its rotation every frame from an accumulated angle plus offset,
 * turning one way or the other depending on cw.
 */
using UnityEngine;

public class RoterController : MonoBehaviour {
    public float offset;
    public bool cw = true;
    public float speed = 2160f;

    private float y;

    void Start() {
    }

    void Update() {
        // At the default 2160 degrees per second the angle advances six full turns a second.
        y += Time.deltaTime * (cw ? speed : -speed);
        transform.rotation = Quaternion.Euler(-90f, y + offset, 90f);
    }
} // class RoterController
