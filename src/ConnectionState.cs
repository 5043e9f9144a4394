/// <summary>
/// Two-state connection status, with disconnected as zero and connected as one.
/// </summary>
public enum ConnectionState {
    DISCONNECTED = 0,
    CONNECTED = 1,
}
