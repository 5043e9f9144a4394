public enum EditMode {
    // not edit mode
    EDIT_NON = 0,
    /// <summary>
    /// Zero means no edit mode is active.
    /// </summary>
    SELECT_DRONE = 1,
    EDIT_SETTINGS = 2,
}
