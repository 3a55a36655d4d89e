/*
 * The system clipboard for every part: writes go through WPF's OLE clipboard and are retried
 * while another program holds it open; the sequence number comes from user32, so a change can be
 * seen without opening the clipboard.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using ValroTra.Utilities.Win32;

namespace ValroTra.Utilities;

public static class ClipboardHelper
{
    private const int Attempts = 10;
    private const int RetryDelayMilliseconds = 30;

    public static uint GetSequenceNumber() => NativeMethods.GetClipboardSequenceNumber();

    /// <summary>True when the clipboard holds nothing and has never changed in this session.</summary>
    public static bool IsEmptyWithZeroSequence()
        => NativeMethods.GetClipboardSequenceNumber() == 0 && NativeMethods.CountClipboardFormats() == 0;

    /// <summary>Waits up to <paramref name="milliseconds"/> for the sequence number to move on from <paramref name="oldSequenceNumber"/>.</summary>
    public static bool WaitClipboardChanged(uint oldSequenceNumber, int milliseconds)
    {
        var deadline = Environment.TickCount64 + Math.Max(0, milliseconds);
        while (true)
        {
            if (GetSequenceNumber() != oldSequenceNumber) return true;
            if (Environment.TickCount64 >= deadline) return false;
            Thread.Sleep(10);
        }
    }

    public static bool ContainsText(TextDataFormat format)
        => Retry(() => System.Windows.Clipboard.ContainsText(format), null);

    public static bool SetText(string text)
        => Retry(() => { System.Windows.Clipboard.SetText(text ?? string.Empty, TextDataFormat.UnicodeText); return true; }, null);

    public static bool SetImage(BitmapSource image)
    {
        ArgumentNullException.ThrowIfNull(image);
        return Retry(() => { System.Windows.Clipboard.SetImage(image); return true; }, null);
    }

    /// <summary>
    /// Puts a data object on the clipboard. With <paramref name="asyncWrite"/> the formats are
    /// rendered when another program asks for them instead of all at once now. <paramref name="canWrite"/>
    /// is asked before every attempt; false stops the write.
    /// </summary>
    public static bool SetDataObject(IDataObject data, bool asyncWrite = false, Func<bool>? canWrite = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        return Retry(() => { System.Windows.Clipboard.SetDataObject(data, copy: !asyncWrite); return true; }, canWrite);
    }

    /// <summary>
    /// Runs a clipboard call on an STA thread (this one when it is STA), retrying while the
    /// clipboard is held open by someone else; false when every attempt failed.
    /// </summary>
    private static bool Retry(Func<bool> action, Func<bool>? canWrite)
    {
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        {
            var result = false;
            var thread = new Thread(() => result = Retry(action, canWrite)) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return result;
        }

        for (var attempt = 0; attempt < Attempts; attempt++)
        {
            if (canWrite is not null && !canWrite()) return false;
            try
            {
                return action();
            }
            catch (ExternalException)
            {
                Thread.Sleep(RetryDelayMilliseconds);
            }
        }
        return false;
    }
}
