using System;
using System.Runtime.InteropServices;

// One fixed AppUserModelID, so that taskbar pins follow the launcher's stable entry point rather than a versioned copy.
static class LauncherIdentity {
    const string AppUserModelId="Godtier.PlaytestLauncher";
    [DllImport("shell32.dll")] static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string id);
    public static void InitializeProcess() {
        // Without the shell32 export the process keeps its default identity.
        try { SetCurrentProcessExplicitAppUserModelID(AppUserModelId); } catch (DllNotFoundException) {} catch (EntryPointNotFoundException) {}
    }
}
