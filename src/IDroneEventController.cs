/*
 * Event-system handler contract that routes actions tagged with a drone id and reports connection
 * and edit-mode changes.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public interface IDroneEventController : IEventSystemHandler
{
    void OnAction(string id, ActionType actionType, int cmd, params float[] args);
    void OnStateChanged(ConnectionState state);
    /// <summary>
    /// Overload that also carries the DroneInfo for the connection change.
    /// </summary>
    void OnStateChanged(ConnectionState state, DroneInfo info);
    void OnEditModeChanged(EditMode editMode);
    /// <summary>
    /// Per-axis speed factors, settable one by one or together through SetSpeedFactor.
    /// </summary>
    float SpeedFactorRoll { get; set; }
    float SpeedFactorPitch { get; set; }
    float SpeedFactorGaz { get; set; }
    float SpeedFactorYaw { set; get; }
    void SetSpeedFactor(float roll, float pitch, float gaz, float yaw);
}
