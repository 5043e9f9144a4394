/*
 * Event-system handler told of a drone's connection change along with its info.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public interface IRemoteDroneEventController : IEventSystemHandler
{
    void OnDroneConnectionChanged(ConnectionState state, DroneInfo info);
}
