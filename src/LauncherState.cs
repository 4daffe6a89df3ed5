/// <summary>
/// Lists the launcher's possible states, each pinned to an explicit integer value.
/// </summary>
enum LauncherState {
    Checking = 0,
    NotInstalled = 1,
    Updating = 2,
    Ready = 3,
    Failed = 4,
    Moving = 5,
    Uninstalling = 6,
}
