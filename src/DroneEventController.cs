/*
 * Links the UI to every object tagged "Drone": commands, edit-mode changes and speed factors go to
 * each IDroneController found by tag at call time. The class also keeps the list of connected
 * drones reported through OnStateChanged and serves it to an ANZListView as both data source and
 * tap delegate. Tapping a row selects that drone and then presses the drone-state button. The
 * speed factors held here are pushed to all drones at Start and whenever one of them changes.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

using Xyz.AnzFactory.UI;

public class DroneEventController : MonoBehaviour, IDroneEventController, ANZListView.IDataSource, ANZListView.IActionDelegate {
	public Button ScratchState;
	public Button DroneState;
	public Button SettingsState;
	public ANZListView listView;
	public GameObject itemTemplate;

	public float speedFactorRoll = 50f;
	public float speedFactorPitch = 50f;	
	public float speedFactorGaz = 50f;
	public float speedFactorYaw = 180f;

	private List<DroneInfo> connectedDrones = new List<DroneInfo>();

	/// <summary>
	/// Hooks up the list view in Awake, before any Start, so later reloads reach this object.
	/// </summary>
	void Awake () {
        listView.DataSource = this;
        listView.ActionDelegate = this;
	}

    void Start () {
    	UpdateSpeedFactor();
    }

    void OnDestroy () {
    	connectedDrones.Clear();
    }

	/// <summary>
	/// Only drones whose GetId matches receive the command; with no match it is dropped, and drones
	/// sharing an id each receive it.
	/// </summary>
	public void OnAction (string id, ActionType actionType, int cmd = 0, params float[] args) {
		GameObject[] drones = GameObject.FindGameObjectsWithTag("Drone");
		if (drones != null) {
			foreach (var g in drones) {
				IDroneController dc = g.GetComponent<IDroneController>();
				if (dc != null && dc.GetId() == id) {
					dc.OnAction(actionType, cmd, args);
				}
			}
		}
	}
	/// <summary>
	/// The enum's numeric value picks the image shown on the Scratch button.
	/// </summary>
	public void OnStateChanged (ConnectionState state) {
		Debug.Log("OnStateChanged:state=" + state);
		if (ScratchState != null) {
			ToggleButtonImage toggleButtonImage = ScratchState.GetComponent<ToggleButtonImage>();
			toggleButtonImage.State = (int)state;
		}
	}
	/// <summary>
	/// With info, only that drone's entry changes; null info means the server link itself is gone,
	/// so the whole list is emptied. The list view is reloaded on every call.
	/// </summary>
	public void OnStateChanged (ConnectionState state, DroneInfo info) {
		if (DroneState != null) {
			ToggleButtonImage toggleButtonImage = DroneState.GetComponent<ToggleButtonImage>();
			toggleButtonImage.State = (int)state;
		}
		if (info != null) {
			switch (state) {
				case ConnectionState.CONNECTED:
					// Contains relies on DroneInfo.Equals, which matches when all its fields are
					// equal.
					if (!connectedDrones.Contains(info)) {
						connectedDrones.Add(info);
					}
					break;
				case ConnectionState.DISCONNECTED:
				// Remove matches by the same Equals, so the info must carry the same compared
				// field values as the stored entry.
				connectedDrones.Remove(info);
					break;
			}
		} else {
			// disconnected from DroneServer
			connectedDrones.Clear();
		}
        listView.ReloadData(()=>{});
	}
	public void OnEditModeChanged (EditMode editMode) {
		// SELECT_DRONE disables the settings button and EDIT_SETTINGS disables the drone button;
		// any other mode enables both.
		switch (editMode) {
			case EditMode.SELECT_DRONE:
				SettingsState.enabled = false;
				break;
			case EditMode.EDIT_SETTINGS:
				DroneState.enabled = false;
				break;
			default:
				DroneState.enabled = true;
				SettingsState.enabled = true;
				break;
		}
		// Each drone is told of the mode too, and DroneController resets itself on any change.
		GameObject[] drones = GameObject.FindGameObjectsWithTag("Drone");
		if (drones != null) {
			foreach (var g in drones) {
				IDroneController dc = g.GetComponent<IDroneController>();
				if (dc != null) {
					dc.OnEditModeChanged(editMode);
				}
			}
		}
	}

	/// <summary>
	/// Each setter pushes all four factors to all drones at once.
	/// </summary>
	public float SpeedFactorRoll {
		get { return speedFactorRoll; }
		set {
			speedFactorRoll = value;
			UpdateSpeedFactor();
		}
	}
	public float SpeedFactorPitch {
		get { return speedFactorPitch; }
		set {
			speedFactorPitch = value;
			UpdateSpeedFactor();
		}
	}
	public float SpeedFactorGaz {
		get { return speedFactorGaz; }
		set {
			speedFactorGaz = value;
			UpdateSpeedFactor();
		}
	}
	public float SpeedFactorYaw {
		get { return speedFactorYaw; }
		set {
			speedFactorYaw = value;
			UpdateSpeedFactor();
		}
	}
	public void SetSpeedFactor (float roll, float pitch, float gaz, float yaw) {
		speedFactorRoll = roll;
		speedFactorPitch = pitch;
		speedFactorGaz = gaz;
		speedFactorYaw = yaw;
		UpdateSpeedFactor();
	}

	private void UpdateSpeedFactor () {
		GameObject[] drones = GameObject.FindGameObjectsWithTag("Drone");
		if (drones != null) {
			foreach (var g in drones) {
				IDroneController dc = g.GetComponent<IDroneController>();
				if (dc != null) {
					dc.SetSpeedFactor(speedFactorRoll, speedFactorPitch, speedFactorGaz, speedFactorYaw);
				}
			}
		}
	}

	// ANZListView.IDataSource
	public int NumOfItems () {
		return connectedDrones.Count;
	}

	/// <summary>
	/// Fixed row height used by the list view.
	/// </summary>
	public float HeightItem () {
		return 60f;
	}

    /// <summary>
    /// Reuses the row the list view passes in, or clones itemTemplate if there is none; the
    /// template must carry an IListItemView component.
    /// </summary>
    public GameObject ListViewItem (int index, GameObject item) {
      	if (item == null) {
			item = Instantiate(itemTemplate);
      	}
		item.GetComponent<IListItemView>().Assign(connectedDrones[index]);
		return item;
	}
	  
	// ANZListView.IActionDelegate
	public void TapListItem (int index, GameObject listItem) {
		// Invoking onClick runs the same handlers as a real click on the drone-state button.
		SelectDrone(connectedDrones[index]);
		DroneState.onClick.Invoke();
	}

	/// <summary>
	/// Only the first tagged object with a RemoteDroneController receives the selection; the loop
	/// stops there.
	/// </summary>
	private void SelectDrone (DroneInfo item) {
		GameObject[] drones = GameObject.FindGameObjectsWithTag("Drone");
		if (drones != null) {
			foreach (var g in drones) {
				RemoteDroneController dc = g.GetComponent<RemoteDroneController>();
				if (dc != null) {
					dc.Select(item.Id);
					break;
				}
			}
		}
	}
}
