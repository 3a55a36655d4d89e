/*
 * A snapshot of one top-level window as the foreground monitor saw it: handle, title, class,
 * process id, name and path. Read once, when the window comes to the front.
 */
using System.IO;
using System.Text;

namespace ValroTra.Utilities.Win32;

public sealed class ForegroundWindowInfo
{
    public static ForegroundWindowInfo Empty { get; } = new();

    public IntPtr Handle { get; init; }
    public string Title { get; init; } = string.Empty;
    public string ClassName { get; init; } = string.Empty;
    public uint Pid { get; init; }
    /// <summary>The executable's name without extension, as Task Manager shows it.</summary>
    public string ProcessName { get; init; } = string.Empty;
    /// <summary>The executable's file name with extension.</summary>
    public string ExeName { get; init; } = string.Empty;
    public string ExePath { get; init; } = string.Empty;

    public bool IsEmpty => Handle == IntPtr.Zero;

    /// <summary>Reads a window's title, class and process; a zero or dead handle gives <see cref="Empty"/>.</summary>
    public static ForegroundWindowInfo FromHandle(IntPtr hWnd)
    {
        if (hWnd == IntPtr.Zero || !NativeMethods.IsWindow(hWnd)) return Empty;
        var title = new StringBuilder(Math.Max(1, NativeMethods.GetWindowTextLength(hWnd) + 1));
        NativeMethods.GetWindowText(hWnd, title, title.Capacity);
        var className = new StringBuilder(256);
        NativeMethods.GetClassName(hWnd, className, className.Capacity);
        var pid = WindowHelper.GetWindowProcessId(hWnd);
        var path = WindowHelper.GetProcessFilePath(pid);
        return new ForegroundWindowInfo
        {
            Handle = hWnd,
            Title = title.ToString(),
            ClassName = className.ToString(),
            Pid = pid,
            ExePath = path,
            ExeName = Path.GetFileName(path),
            ProcessName = Path.GetFileNameWithoutExtension(path),
        };
    }
}

public sealed class ForegroundWindowChangedEventArgs(ForegroundWindowInfo activatedWindow, ForegroundWindowInfo? deactivatedWindow) : EventArgs
{
    public ForegroundWindowInfo ActivatedWindow { get; } = activatedWindow;
    public ForegroundWindowInfo? DeactivatedWindow { get; } = deactivatedWindow;
}
