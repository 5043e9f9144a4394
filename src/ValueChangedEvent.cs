/*
 * Binds a UI Slider both ways to one speed factor of an IDroneEventController found on a
 * configured GameObject. Start resolves the controller, subscribes to slider changes, then loads
 * the current factor into the slider. Later slider moves write back through OnValueChanged, and
 * SettingType picks the axis.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ValueChangedEvent : MonoBehaviour {
    public GameObject droneEventController;
    public SettingType SettingType;
    private IDroneEventController controller;
    private Slider slider;

    // Use this for initialization
    void Start () {
        controller = droneEventController.GetComponent<IDroneEventController>();
        // A missing component aborts Start with an exception before any listener is attached.
        if (controller == null) {
            throw new System.MissingMethodException();
        }

        var slider = GetComponent<Slider>();
        slider.onValueChanged.AddListener(OnValueChanged);

        // The listener is already attached, so assigning here can raise OnValueChanged, which
        // writes the slider's clamped value back to the controller.
        switch (SettingType)
        {
            case SettingType.SETTING_SPEED_FACTOR_ROLL:
                slider.value = controller.SpeedFactorRoll;
                break;
            case SettingType.SETTING_SPEED_FACTOR_PITCH:
                slider.value = controller.SpeedFactorPitch;
                break;
            case SettingType.SETTING_SPEED_FACTOR_GAZ:
                slider.value = controller.SpeedFactorGaz;
                break;
            case SettingType.SETTING_SPEED_FACTOR_YAW:
                slider.value = controller.SpeedFactorYaw;
                break;
        }
    }
	
	// Update is called once per frame
	void Update () {
		
	}

    public void OnValueChanged(float value)
    {
        // SETTING_NON leaves the controller untouched. The controller must already be assigned by
        // Start.
        switch (SettingType)
        {
            case SettingType.SETTING_SPEED_FACTOR_ROLL:
                controller.SpeedFactorRoll = value;
                break;
            case SettingType.SETTING_SPEED_FACTOR_PITCH:
                controller.SpeedFactorPitch = value;
                break;
            case SettingType.SETTING_SPEED_FACTOR_GAZ:
                controller.SpeedFactorGaz = value;
                break;
            case SettingType.SETTING_SPEED_FACTOR_YAW:
                controller.SpeedFactorYaw = value;
                break;
        }
    }
}
