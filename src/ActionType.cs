/// <summary>
/// Numbered action codes sent to drone controllers. Single commands use zero through eight, and
/// axis and extra actions use spaced values from 100.
/// </summary>
public enum ActionType {
    ACTION_NON = 0,
    ACTION_EMERGENCY = 1,
    ACTION_STOP = 2,
    ACTION_RESET_ALL = 3,
    ACTION_TAKE_OFF = 4,
    ACTION_LANDING = 5,
    ACTION_SHOOT = 6,
    ACTION_PICTURE = 7,
    ACTION_POLL = 8,
    ACTION_SET_ROLL = 100,
    ACTION_SET_PITCH = 110,
    ACTION_SET_GAZ = 120,
    ACTION_SET_YAW = 130,
    ACTION_SET_4_AXIS = 140,
    ACTION_CAP = 200,
    ACTION_FLIP = 210,
    ACTION_LIGHT = 220,
    ACTION_GRAB = 230,
}
