/*
 * Reads a Windows shortcut (.lnk) through the shell's own IShellLink object, the same way
 * Explorer does, so every field comes out as the shell resolves it.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace ValroTra.Utilities;

public sealed class ShellLink : IDisposable
{
    private const int MaxPath = 32768;
    private const int STGM_READ = 0;
    private IShellLinkW? _link;

    /// <summary>Loads the shortcut file at <paramref name="path"/>.</summary>
    public ShellLink(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var type = Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046"), throwOnError: true)!;
        _link = (IShellLinkW)Activator.CreateInstance(type)!;
        try
        {
            ((IPersistFile)_link).Load(path, STGM_READ);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public string TargetPath => Read((link, buffer) => link.GetPath(buffer, buffer.Capacity, IntPtr.Zero, 0));

    public string Arguments => Read((link, buffer) => link.GetArguments(buffer, buffer.Capacity));

    public string WorkingDirectory => Read((link, buffer) => link.GetWorkingDirectory(buffer, buffer.Capacity));

    public string Description => Read((link, buffer) => link.GetDescription(buffer, buffer.Capacity));

    public string IconPath => Read((link, buffer) => link.GetIconLocation(buffer, buffer.Capacity, out _));

    public int IconIndex
    {
        get
        {
            Link.GetIconLocation(new StringBuilder(MaxPath), MaxPath, out var index);
            return index;
        }
    }

    /// <summary>The SW_* value the target starts with (1 normal, 3 maximized, 7 minimized).</summary>
    public int ShowCommand
    {
        get
        {
            Link.GetShowCmd(out var command);
            return command;
        }
    }

    public void Dispose()
    {
        var link = _link;
        _link = null;
        if (link != null) Marshal.FinalReleaseComObject(link);
    }

    private IShellLinkW Link => _link ?? throw new ObjectDisposedException(nameof(ShellLink));

    private string Read(Action<IShellLinkW, StringBuilder> read)
    {
        var buffer = new StringBuilder(MaxPath);
        read(Link, buffer);
        return buffer.ToString();
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int maxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int maxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCommand);
        void SetShowCmd(int showCommand);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxPath, out int iconIndex);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved);
        void Resolve(IntPtr hWnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
