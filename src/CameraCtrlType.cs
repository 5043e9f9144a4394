/// <summary>
/// Camera control modes, numbered implicitly from zero through four in declared order.
/// </summary>
public enum CameraCtrlType
{
    CAM_CTRL_FIX = 0,
    CAM_CTRL_FPS,
    CAM_CTRL_TRACK_FIX_DIR,
    CAM_CTRL_TRACK,
    CAM_CTRL_TRACK_FIX_POS,
}
