/*
 * Contract for an identified drone receiving actions, edit-mode changes and per-axis speed
 * factors.
 */
using UnityEngine;

public interface IDroneController {
    string GetId();
    void OnAction(ActionType actionType, int cmd, params float[] args);
    void OnEditModeChanged(EditMode editMode);
    void SetSpeedFactor(float roll, float pitch, float gaz, float yaw);
}
