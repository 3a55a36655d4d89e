/*
 * Binds the OCR tab of the manage panel to the shared ClipboardOcrSettings. Edits change the shared
 * settings at once, so text recognition uses them straight away, and are written to disk half a
 * second after the last keystroke. CancelCurrentOperation cuts that wait short and writes at once;
 * the window calls it when the tab is left.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using ValroTra.Models;

namespace ValroTra.Clipboard.ViewModels;

internal sealed class ClipboardOcrSettingsViewModel : INotifyPropertyChanged
{
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(500);
    private CancellationTokenSource? _pendingSave;

    public event PropertyChangedEventHandler? PropertyChanged;

    private static ClipboardOcrSettings Settings => ClipboardOcrActions.Settings;

    public string ApiUrl
    {
        get => Settings.ApiUrl;
        set => Set(value, Settings.ApiUrl, v => Settings.ApiUrl = v);
    }

    public string ApiKey
    {
        get => Settings.ApiKey;
        set => Set(value, Settings.ApiKey, v => Settings.ApiKey = v);
    }

    public string Model
    {
        get => Settings.Model;
        set => Set(value, Settings.Model, v => Settings.Model = v);
    }

    /// <summary>
    /// Stops waiting for the delayed save and writes any pending edit now.
    /// </summary>
    internal void CancelCurrentOperation()
    {
        var pending = Interlocked.Exchange(ref _pendingSave, null);
        if (pending == null) return;
        pending.Cancel();
        pending.Dispose();
        ClipboardOcrActions.SaveSettings();
    }

    private void Set(string? value, string current, Action<string> assign, [CallerMemberName] string? name = null)
    {
        value ??= string.Empty;
        if (string.Equals(value, current, StringComparison.Ordinal)) return;
        assign(value);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        ScheduleSave();
    }

    private async void ScheduleSave()
    {
        var cancellation = new CancellationTokenSource();
        Interlocked.Exchange(ref _pendingSave, cancellation)?.Cancel();
        try
        {
            await Task.Delay(SaveDelay, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (Interlocked.CompareExchange(ref _pendingSave, null, cancellation) != cancellation) return;
        cancellation.Dispose();
        ClipboardOcrActions.SaveSettings();
    }
}
