/*
 * Selects which per-axis speed factor a setting control edits; zero means none.
 */
using UnityEngine;

public enum SettingType
{
    SETTING_NON = 0,
    SETTING_SPEED_FACTOR_ROLL,
    SETTING_SPEED_FACTOR_PITCH,
    SETTING_SPEED_FACTOR_GAZ,
    SETTING_SPEED_FACTOR_YAW,
}
