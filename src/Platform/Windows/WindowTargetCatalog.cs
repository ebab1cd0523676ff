using System.Diagnostics;

namespace BrineVel.Platform.Windows;

/// <summary>A top-level window and the name of the process that owns it (without ".exe").</summary>
internal sealed record WindowTarget(nint Handle, string ProcessName);

internal static class WindowTargetCatalog
{
    /// <summary>
    /// The first visible top-level window, in Z order, of a process whose name starts with
    /// DeltaForce (any case); null when there is none.
    /// </summary>
    internal static WindowTarget? FindDeltaForceGameWindow()
    {
        var names = new Dictionary<uint, string>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
                if (process.ProcessName.StartsWith("DeltaForce", StringComparison.OrdinalIgnoreCase))
                    names[(uint)process.Id] = process.ProcessName;
        }
        if (names.Count == 0) return null;
        WindowTarget? found = null;
        NativeMethods.EnumWindows((window, _) =>
        {
            NativeMethods.GetWindowThreadProcessId(window, out var id);
            if (!NativeMethods.IsWindowVisible(window) || !names.TryGetValue(id, out var name)) return true;
            found = new WindowTarget(window, name);
            return false;
        }, 0);
        return found;
    }
}
