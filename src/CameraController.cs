/*
 * Moves this camera once per physics step to follow or watch the target Transform, in the mode
 * chosen by controlType. Start records the camera's starting position and rotation and its offset
 * from the target, so target must be assigned before Start runs. FixedUpdate then places the
 * camera from these stored values. Only the tracking mode smooths motion between steps, and it
 * snaps instead on the first step after the mode changes.
 */
using UnityEngine;

public class CameraController : MonoBehaviour
{
    /// <summary>
    /// カメラが映し出すターゲット
    /// </summary>
    public Transform target;

    public CameraCtrlType controlType = CameraCtrlType.CAM_CTRL_TRACK_FIX_DIR;

    public float dampTime = 0.15f;
    public float dampTimeRot = 0.1f;
    /// <summary>
    /// Starts equal to the default mode, so a camera that begins in CAM_CTRL_TRACK snaps to its
    /// place on the first step.
    /// </summary>
    private CameraCtrlType prevControlType = CameraCtrlType.CAM_CTRL_TRACK_FIX_DIR;

    private static Vector3 FPS_OFFSET = new Vector3(0, 20, 10);

    private Vector3 origin;
    private Quaternion defaultRotation;
    private Vector3 offset;
    private Vector3 selfVelocity;
    private Vector3 lookatVelocity;

    private void Start() {
        origin = transform.position;
        defaultRotation = transform.rotation;
        offset = transform.position - target.position;
    }

    private void Update() {
    }

    private void FixedUpdate() {
        Vector3 targetTrans = target.position;
        Vector3 smoothTrans = transform.position;

        // CameraCtrlTypeが変化した時はトラッキングしない
        bool _switched = prevControlType != controlType;
        prevControlType = controlType;

        switch (controlType) {
        case CameraCtrlType.CAM_CTRL_FPS:
            // FPSの時はオフセットを下記に合わせる
            transform.position = targetTrans + FPS_OFFSET;
            transform.rotation = target.rotation;
            break;
        // 追従しているがターゲットの方向を見ず、方位角も固定
        case CameraCtrlType.CAM_CTRL_TRACK_FIX_DIR:
            // 追従するだけ
            transform.position = targetTrans + offset;
            transform.rotation = defaultRotation;
            break;
        // 追従可能で方位角も機体に合わせる
        case CameraCtrlType.CAM_CTRL_TRACK:
            // 機体の回転をオフセットに反映
            targetTrans = targetTrans + target.rotation * offset;
            if (!_switched) {
                transform.position = Vector3.SmoothDamp(smoothTrans, targetTrans, ref selfVelocity, dampTime);
                transform.LookAt(target.position);
            }
            else {
                transform.position = targetTrans;
                transform.LookAt(target.position);
            }
            break;
        case CameraCtrlType.CAM_CTRL_TRACK_FIX_POS:
            // 呼ばれた位置から動かない
            transform.position = origin;
            transform.LookAt(targetTrans);
            break;
        // 呼ばれた位置から動かない
        case CameraCtrlType.CAM_CTRL_FIX:
            // 動かない
            break;
        default:
            break;
        }
    }
}
