/*
 * The icon Explorer shows for a file, folder, drive or program, as a frozen WPF image. A name
 * that is not a full path is looked up on PATH; failing that, the shell answers by its extension
 * alone (".txt", "report.docx"). Shell calls need an STA thread, so a call from any other thread
 * runs on a short-lived STA thread.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValroTra.Utilities;

public static class ShellIconHelper
{
    private const uint SHGFI_SYSICONINDEX = 0x4000;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const int SHIL_LARGE = 0;
    private const int SHIL_SMALL = 1;
    private const int SHIL_EXTRALARGE = 2;
    private const int ILD_TRANSPARENT = 1;
    private static readonly Guid IID_IImageList = new("46EB5926-582E-4017-9FDF-E8998DAA0950");

    /// <summary>The shell icon for <paramref name="path"/> at width × height pixels, or null when the shell has none.</summary>
    public static ImageSource? GetIcon(string? path, int width, int height)
    {
        if (string.IsNullOrWhiteSpace(path) || width <= 0 || height <= 0) return null;
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) return GetIconCore(path.Trim(), width, height);

        ImageSource? result = null;
        var thread = new Thread(() => result = GetIconCore(path.Trim(), width, height)) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return result;
    }

    private static ImageSource? GetIconCore(string path, int width, int height)
    {
        var name = Environment.ExpandEnvironmentVariables(path.Trim('"'));
        var exists = Path.IsPathFullyQualified(name) && (File.Exists(name) || Directory.Exists(name));
        if (!exists && !Path.IsPathRooted(name) && TryFindOnPath(name, out var found))
        {
            name = found;
            exists = true;
        }

        var info = new SHFILEINFO();
        var flags = SHGFI_SYSICONINDEX | (exists ? 0 : SHGFI_USEFILEATTRIBUTES);
        var attributes = !exists && name.EndsWith(Path.DirectorySeparatorChar) ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
        if (SHGetFileInfo(name, attributes, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), flags) == IntPtr.Zero) return null;

        var size = Math.Max(width, height);
        var list = size <= 16 ? SHIL_SMALL : size <= 32 ? SHIL_LARGE : SHIL_EXTRALARGE;
        var iid = IID_IImageList;
        if (SHGetImageList(list, ref iid, out var imageList) != 0 || imageList == null) return null;
        try
        {
            if (imageList.GetIcon(info.iIcon, ILD_TRANSPARENT, out var icon) != 0 || icon == IntPtr.Zero) return null;
            try
            {
                var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(width, height));
                source.Freeze();
                return source;
            }
            finally
            {
                DestroyIcon(icon);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(imageList);
        }
    }

    private static bool TryFindOnPath(string name, out string path)
    {
        path = string.Empty;
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var candidate = Path.Combine(directory, name);
            if (File.Exists(candidate))
            {
                path = candidate;
                return true;
            }
        }
        return false;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    /// <summary>IImageList up to GetIcon; the slots before it are never called.</summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("46EB5926-582E-4017-9FDF-E8998DAA0950")]
    private interface IImageList
    {
        [PreserveSig] int Add();
        [PreserveSig] int ReplaceIcon();
        [PreserveSig] int SetOverlayImage();
        [PreserveSig] int Replace();
        [PreserveSig] int AddMasked();
        [PreserveSig] int Draw();
        [PreserveSig] int Remove();
        [PreserveSig] int GetIcon(int index, int flags, out IntPtr icon);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

    [DllImport("shell32.dll")]
    private static extern int SHGetImageList(int list, ref Guid iid, out IImageList? imageList);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr icon);
}
