namespace BrineVel.Platform.Windows;

/// <summary>CanCapture: the window exists, is not minimised, and the user's desktop takes input.</summary>
internal sealed record InteractiveDesktopStatus(bool CanCapture);

internal static class InteractiveDesktopSession
{
    internal static InteractiveDesktopStatus GetStatusForWindow(nint window) =>
        new(NativeMethods.IsWindow(window) && !NativeMethods.IsIconic(window) && InputDesktopIsDefault());

    /// <summary>
    /// While the workstation is locked or a secure desktop (UAC, Ctrl+Alt+Del) is up, the input
    /// desktop cannot be opened or is not named "Default".
    /// </summary>
    private static bool InputDesktopIsDefault()
    {
        var desktop = NativeMethods.OpenInputDesktop(0, false, 0x0001 /* DESKTOP_READOBJECTS */);
        if (desktop == 0) return false;
        try
        {
            var name = new char[64];
            return NativeMethods.GetUserObjectInformation(desktop, 2 /* UOI_NAME */, name, name.Length * 2, out _)
                && new string(name).TrimEnd('\0') == "Default";
        }
        finally { NativeMethods.CloseDesktop(desktop); }
    }
}
