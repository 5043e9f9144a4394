public enum EditMode {
    // not edit mode
    EDIT_NON = 0,
    SELECT_DRONE = 1,
    EDIT_SETTINGS = 2,
}
