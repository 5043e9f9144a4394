/*
 * Simulates one drone as a Unity rigidbody that is driven by commands arriving through OnAction.
 * OnAction either stores scaled stick values (roll, pitch, gaz, yaw) or starts a timed action.
 * FixedUpdate then either advances that action through UpdateAction or, above flying height,
 * applies the stick values as force and turns the body to the accumulated heading. LateUpdate
 * tilts the visible body from the rigidbody velocity and picks a sound, and PlayAudio restarts the
 * audio source only when the chosen clip changes. An edit-mode change reported through
 * OnEditModeChanged resets the drone on the next physics step, and commands are ignored outside
 * EDIT_NON.
 */
using UnityEngine;
using System.Collections.Generic;

public class DroneController : MonoBehaviour, IDroneController {
	/// <summary>
	/// The non-negative values double as indexes into audioCaps, so that list needs a clip at each
	/// position from 0 to 8 in this order; AUDIO_NON means silence and is never used as an index.
	/// </summary>
	private enum AudioType {
		AUDIO_NON = -1,
		AUDIO_TAKE_OFF = 0,
		AUDIO_HOVER = 1,
		AUDIO_HOVER_STOP = 2,
		AUDIO_UP = 3,
		AUDIO_DOWN = 4,
		AUDIO_MOVE = 5,
		AUDIO_FLIP_FB = 6,
		AUDIO_FLIP_LR = 7,
		AUDIO_LANDING = 8
	}
	public List<AudioClip> audioCaps;

	private const bool USE_MANUAL_CTRL = false;

	public string id = "0";
	/// <summary>
	/// Speed factors are percentages: OnAction multiplies each input by factor/100, so with a roll
	/// factor of 100 an input of 0.5 gives roll 0.5, and with 50 it gives 0.25.
	/// </summary>
	private float speedFactorRoll = 100.0f;
	private float speedFactorPitch = 100.0f;	
	private float speedFactorGaz = 100.0f;
	private float speedFactorYaw = 360.0f;

	/// <summary>
	/// tiltFactor turns velocity into degrees of visual tilt and maxTilt caps the result; e.g. a
	/// sideways velocity of 200 gives 20, clipped to 15 degrees.
	/// </summary>
	private readonly float tiltFactor = 0.1f;
	private readonly float maxTilt = 15.0f;

	/// <summary>
	/// editMode is written by OnEditModeChanged and read in FixedUpdate; prevEditMode holds the
	/// last value FixedUpdate acted on, so each change is handled once.
	/// </summary>
	private volatile EditMode editMode;
	private EditMode prevEditMode;

	private Rigidbody targetBody;
	private GameObject droneBody;

	private AudioSource audioSource;
	private AudioType lastAudioType = AudioType.AUDIO_NON;

	/// <summary>
	/// Start position captured in Start; Emergency moves the body back here.
	/// </summary>
	private Vector3 origin;
	/// <summary>
	/// action and actionDuration hold the timed action in progress and its seconds left;
	/// UpdateAction counts actionDuration down on each physics step.
	/// </summary>
	private ActionType action;
	private float actionDuration;
	/// <summary>
	/// Sign (+1 or -1) of the turn requested by ACTION_CAP.
	/// </summary>
	private float capDir;
	private float roll, pitch, gaz, yaw;
	/// <summary>
	/// Heading in degrees, accumulated in FixedUpdate and UpdateAction and applied with
	/// MoveRotation; LateUpdate uses it to express the tilt in the drone's own frame.
	/// </summary>
	private float currentYaw;
	
	/// <summary>
	/// trailHolder keeps detached trails in the world; activeTrail is the trail currently parented
	/// to the drone; masterTrail is the hidden template cloned for each new trail.
	/// </summary>
	private GameObject trailHolder;
	private GameObject masterTrail;
	private GameObject activeTrail;

	void Start () {		
		targetBody = GetComponent<Rigidbody>();
		// droneBody and masterTrail are each looked up by tag across the whole scene rather than
		// among this object's children.
		droneBody = GameObject.FindGameObjectWithTag("DroneBody");
		audioSource = GetComponent<AudioSource>();
		origin = transform.position;

		trailHolder = new GameObject();
		trailHolder.transform.parent = null;

		masterTrail = GameObject.FindGameObjectWithTag("Trail");
		// The template is hidden, so only its clones, activated in SwitchTrail, are visible.
		masterTrail.SetActive(false);
	}
	void OnDestroy () {
		PlayAudio(AudioType.AUDIO_NON);
	}
	
	void Update () {
	}

	void FixedUpdate ()	{
		// Any edit-mode change sends the drone back to origin through Emergency; the step then
		// ends unless the new mode is EDIT_NON.
		if (editMode != prevEditMode) {
			prevEditMode = editMode;
			Emergency();
		}
		if (editMode != EditMode.EDIT_NON) {
			return;
		}
		// While a timed action runs, it takes over the step and the stick values are not applied.
		if (UpdateAction()) {
			return;
		}
		// Flying means a height of at least 2.85; below that, no stick force is applied.
		bool isFlying = targetBody.transform.position.y >= 2f + 0.85f;
		bool isTakeOff = false;
		if (isFlying) {	// drone fly state
			if (!isTakeOff) {
				float adjRoll = 0;
				float adjPitch = 0;
				float adjGaz = 0;
				float adjYaw = 0;
				// Forces are relative to the body: roll pushes along local X, gaz up along local Y
				// and pitch along local Z.
				targetBody.AddRelativeForce(roll + adjRoll, gaz + adjGaz, pitch + adjPitch, ForceMode.Force);
                // Yaw is a rate in degrees per second: with yaw 90 and a 0.02 s step, the heading
                // grows by 1.8 degrees.
                currentYaw += Time.deltaTime * (yaw + adjYaw);
				targetBody.MoveRotation(Quaternion.Euler(0, currentYaw, 0));
			} else {
				Landing();
			}
		} else if (isTakeOff) {	// drone take off (changed at take off state)
			TakeOff();
			isFlying = true;
		}
		// Rotor spinning follows the flying state on every step.
		SetRoterActivate(isFlying);
	}

	public void LateUpdate () {
		const int X = 0, Y = 1, Z = 2;
		// droneBody tilts accounrding to drone velocity in right/left direction 
		float roll = targetBody.velocity[X];
		roll = -roll * tiltFactor;	// direction correction and adjust by factor
		roll = (Mathf.Abs(roll) > maxTilt) ? Mathf.Sign(roll) * maxTilt : roll;	// limit tilt by verocity
		// droneBody tilts accounrding to drone velocity in front/back direction 
		float pitch = targetBody.velocity[Z];
		pitch = pitch * tiltFactor;	// adjust by factor
		pitch = (Mathf.Abs(pitch) > maxTilt) ? Mathf.Sign(pitch) * maxTilt : pitch;	// limit tilt by velocity
		// The tilt comes from world-space velocity, so it is rotated by -currentYaw into the
		// drone's own axes before being set as the visible body's local rotation.
		Vector3 adjust = (Quaternion.Euler(0, -currentYaw, 0) * new Vector3(pitch, 0, roll));
		droneBody.transform.localRotation = Quaternion.Euler(adjust.x, 0, adjust.z);

		// update audio
		if (targetBody.transform.position.y >= 2f + 0.85f) {	// drone fly state
			// Sound follows vertical speed first: a vertical velocity of 10 or more (gaz 1)
			// selects the climb clip and -10 or less the descent clip. Otherwise, any stick value
			// above 1 in magnitude selects the move clip, and none selects hover. While a timed
			// action runs, its own clip is left playing.
			if (action == ActionType.ACTION_NON) {
				float gaz = targetBody.velocity[Y] * tiltFactor;
				if (gaz >= 1f) {
					PlayAudio(AudioType.AUDIO_UP);
				} else if (gaz <= -1f) {
					PlayAudio(AudioType.AUDIO_DOWN);
				} else if (Mathf.Abs(this.roll) > 1f || Mathf.Abs(this.pitch) > 1f || Mathf.Abs(yaw) > 1f) {
					PlayAudio(AudioType.AUDIO_MOVE);
				} else {
					PlayAudio(AudioType.AUDIO_HOVER);
				}
			}
		} else if (action == ActionType.ACTION_NON) {
			PlayAudio(AudioType.AUDIO_NON);
		}
	}
	
	public string GetId () {
		return id;
	}
	/// <summary>
	/// New factors take effect on the next SET command; stick values already stored keep their old
	/// scaling.
	/// </summary>
	public void SetSpeedFactor (float roll, float pitch, float gaz, float yaw) {
		speedFactorRoll = roll;
		speedFactorPitch = pitch;
		speedFactorGaz = gaz;
		speedFactorYaw = yaw;
	}
	/// <summary>
	/// Stick commands store scaled values for FixedUpdate, and timed commands set action and
	/// actionDuration for UpdateAction. A command with the wrong number of arguments is ignored
	/// without error.
	/// </summary>
	public void OnAction (ActionType actionType, int cmd = 0, params float[] args) {
		if (editMode != EditMode.EDIT_NON) {
			return;
		}
		int numOfArgs = (args != null) ? args.Length : 0;
		switch (actionType) {
			case ActionType.ACTION_EMERGENCY:
			case ActionType.ACTION_RESET_ALL:
				Emergency();
				ClearTrail(); 
                PlayAudio(AudioType.AUDIO_NON);
				break;
			// Zeroes input, cancels any timed action and puts the rigidbody to sleep.
			case ActionType.ACTION_STOP:
				roll = pitch = gaz = yaw = 0f;
				actionDuration = 0f;
				action = ActionType.ACTION_NON;
				targetBody.Sleep();
				PlayAudio(AudioType.AUDIO_HOVER_STOP);
				break;
			case ActionType.ACTION_TAKE_OFF:
				// A take-off starts with no trails left from earlier flights.
				ClearTrail(); 
                TakeOff();
				break;
			case ActionType.ACTION_LANDING:
				Landing();
				break;
			case ActionType.ACTION_SHOOT:
				break;
			case ActionType.ACTION_PICTURE:
				break;
			case ActionType.ACTION_POLL:
				Debug.Log("OnAction:id=" + id + ",actionType=" + actionType + ",num args=" + args.Length);
				break;

			case ActionType.ACTION_SET_ROLL:
				if (numOfArgs == 1) {
					roll = args[0] * speedFactorRoll / 100f;
				}
				break;
			case ActionType.ACTION_SET_PITCH:
				if (numOfArgs == 1) {
					pitch = args[0] * speedFactorPitch / 100f;
				}
				break;
			case ActionType.ACTION_SET_GAZ:
				if (numOfArgs == 1) {
					gaz = args[0] * speedFactorGaz / 100f;
				}
				break;
			case ActionType.ACTION_SET_YAW:
				if (numOfArgs == 1) {
					yaw = args[0] * speedFactorYaw / 100f;
				}
				break;
			case ActionType.ACTION_SET_4_AXIS:
				if (numOfArgs == 4) {
					roll = args[0] * speedFactorRoll / 100f;
					pitch = args[1] * speedFactorPitch / 100f;
					gaz = args[2] * speedFactorGaz / 100f;
					yaw = args[3] * speedFactorYaw / 100f;
				}
				break;
			case ActionType.ACTION_CAP:
				// args[0] is the turn in degrees and the turn runs at 360 degrees per second, so
				// -90 gives capDir -1 and 0.25 s. A value of 0 is ignored.
				if (numOfArgs == 1 && args[0] != 0f) {
					capDir = Mathf.Sign(args[0]);
					actionDuration = Mathf.Abs(args[0]) / 360f;
					action = actionType;
					PlayAudio(AudioType.AUDIO_MOVE);
				}
				break;
			case ActionType.ACTION_FLIP:
				// cmd selects the flip: 1 front, 2 back, 4 right, 8 left. Any other value disables
				// the animator and cancels the action. The animator stays on until UpdateAction
				// ends the 0.6 s action.
				actionDuration = 0.6f;
				action = actionType;
				Animator anim = targetBody.GetComponent<Animator>();
				anim.enabled = true;
				switch (cmd) {
					case 1:
						anim.Play("FlipFrontAnimation", 0, 0f);
						PlayAudio(AudioType.AUDIO_FLIP_FB);
						break;
					case 2:
						anim.Play("FlipBackAnimation", 0, 0f);
						PlayAudio(AudioType.AUDIO_FLIP_FB);
						break;
					case 4:
						anim.Play("FlipRightAnimation", 0, 0f);
						PlayAudio(AudioType.AUDIO_FLIP_LR);
						break;
					case 8:
						anim.Play("FlipLeftAnimation", 0, 0f);
						PlayAudio(AudioType.AUDIO_FLIP_LR);
						break;
					default:
						anim.enabled = false;
						action = ActionType.ACTION_NON;
						break;
				}
				break;
			case ActionType.ACTION_LIGHT:
				// Exactly two arguments are required; a positive first argument starts a new
				// trail, and any other value only detaches the current one.
				if (numOfArgs == 2) {
					SwitchTrail(args[0] > 0);
				}
				break;
			case ActionType.ACTION_GRAB:
				// Grab is a one-second hold during which stick input is not applied.
				actionDuration = 1f;
				action = actionType;
				break;
			default:
				Debug.Log("OnAction:id=" + id + ",actionType=" + actionType + ",num args=" + args.Length);
				break;
		}
	}

	/// <summary>
	/// Destroys both the detached trails under trailHolder and the one attached to the drone.
	/// </summary>
	private void ClearTrail() {
		foreach (Transform child in trailHolder.transform) {
			Destroy(child.gameObject);
		}
		if (activeTrail != null) {
			Destroy(activeTrail);
			activeTrail = null;
		}
	}
	
	/// <summary>
	/// The current trail is first moved under trailHolder, so it stays where it was drawn; a new
	/// clone then starts at the drone only when onoff is true.
	/// </summary>
	private void SwitchTrail(bool onoff) {
		if (activeTrail != null) {
			activeTrail.transform.parent = trailHolder.transform;
			activeTrail = null;
		}
		if (onoff) {
			if (masterTrail != null) {
				activeTrail = Instantiate(masterTrail, transform.position, Quaternion.identity);
				activeTrail.SetActive(true);
				// The clone gets its own tag, so it is not found as the "Trail" template, and is
				// parented to the drone so it follows it.
				activeTrail.tag = "TrailChild";
				activeTrail.transform.parent = transform;
			} else {
				Debug.LogError("Can't find master");
			}
		}
	}

	public void OnEditModeChanged (EditMode editMode) {
		this.editMode = editMode;
	}
	
	/// <summary>
	/// Returns true while a timed action still has time left, which makes FixedUpdate skip stick
	/// control. Returns false when nothing runs and on the step the time runs out, after clearing
	/// the action and disabling the animator.
	/// </summary>
	private bool UpdateAction () {
		if (actionDuration > 0.0f && action != ActionType.ACTION_NON) {
			switch(action) {
				case ActionType.ACTION_TAKE_OFF:
					// Lift continues up to a height of 10, but TakeOff gives only 0.5 s, so the
					// action ends on time even if that height is not reached.
					if (targetBody.transform.position.y < 2f + 8f) {
						targetBody.AddRelativeForce(0f, 300f, 0f, ForceMode.Force);
					} else {
						PlayAudio(AudioType.AUDIO_HOVER_STOP);
					}
					break;
				case ActionType.ACTION_LANDING:
					// Pushes down until just above 2.76; once there, the remaining time is cut to
					// at most 0.5 s, so the 20 s allowance ends soon after touchdown.
					if (targetBody.transform.position.y >= 2f + 0.75f+0.01) {
						targetBody.AddRelativeForce(0f, -200f, 0f, ForceMode.Force);
					} else {
						if (actionDuration > 0.5f) {
							actionDuration = 0.5f;
						}
						PlayAudio(AudioType.AUDIO_NON);
					}
					break;
				case ActionType.ACTION_CAP:
					currentYaw += Time.deltaTime * 360f * capDir;	// degree / sec;
					targetBody.MoveRotation(Quaternion.Euler(0, currentYaw, 0));
					break;
				case ActionType.ACTION_FLIP:
				case ActionType.ACTION_LIGHT:
				case ActionType.ACTION_GRAB:
					break;
			}
			// Time counts down once per physics step; e.g. a 0.6 s flip with 0.02 s steps lasts
			// about 30 steps.
			actionDuration -= Time.deltaTime;
			if (actionDuration < 0) {
				action = ActionType.ACTION_NON;
				// This runs when any action ends, not only flips, so the rigidbody's object must
				// carry an Animator.
				Animator anim = targetBody.GetComponent<Animator>();
				anim.enabled = false;
				return false;
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Cancels input and any action, resets the transform, then restores origin with zero velocity
	/// and gravity back on.
	/// </summary>
	private void Emergency () {
		roll = pitch = gaz = yaw = 0f;
		currentYaw = 0f;
		actionDuration = 0.0f;
		action = ActionType.ACTION_NON;
		targetBody.transform.ResetLocal();
		targetBody.transform.ResetWorld();
		targetBody.transform.position = origin;
		targetBody.velocity = Vector3.zero;
		targetBody.useGravity = true;
	}
	/// <summary>
	/// Gravity is turned off so the drone holds its height once the lift ends; input is cleared so
	/// old stick values do not carry over.
	/// </summary>
	private void TakeOff() {
        targetBody.useGravity = false;
        roll = pitch = gaz = yaw = 0f;
		actionDuration = 0.5f;
        action = ActionType.ACTION_TAKE_OFF;
		PlayAudio(AudioType.AUDIO_TAKE_OFF);
		SetRoterActivate(true);
	}
	/// <summary>
	/// Gravity returns, and 20 s is only an upper bound that UpdateAction cuts short on reaching
	/// the ground.
	/// </summary>
	private void Landing() {
        targetBody.useGravity = true;
        roll = pitch = gaz = yaw = 0f;
		actionDuration = 20f;
        action = ActionType.ACTION_LANDING;
		PlayAudio(AudioType.AUDIO_LANDING);
	}
	/// <summary>
	/// Rotors are found by the "Roter" tag across the whole scene on each call.
	/// </summary>
	private void SetRoterActivate(bool active) {
		GameObject[] rotors = GameObject.FindGameObjectsWithTag("Roter");
		if (rotors != null) {
			foreach(var g in rotors) {
				RoterController rc = g.GetComponent<RoterController>();
				if (rc != null) {
					rc.enabled = active;
				}
			}
		}
	}
	private void SetRoterSpeed(float speed) {
		GameObject[] rotors = GameObject.FindGameObjectsWithTag("Roter");
		if (rotors != null) {
			foreach(var g in rotors) {
				RoterController rc = g.GetComponent<RoterController>();
				if (rc != null) {
					rc.speed = speed;
				}
			}
		}
	}

	/// <summary>
	/// Repeated calls with the same type do nothing, so the per-frame calls from LateUpdate do not
	/// restart a clip; AUDIO_NON stops playback.
	/// </summary>
	private void PlayAudio(AudioType type) {
		if (lastAudioType != type) {
			lastAudioType = type;
			if (audioSource.isPlaying) {
				audioSource.Stop();
			}
			if (type != AudioType.AUDIO_NON) {
				audioSource.clip = audioCaps[(int)type];
				audioSource.Play();
			}
		}
	}
}
