/*
 * Builds the "send to another computer" submenu for a single text clipboard item, turning the
 * host's realtime sync delegates into a device list that is fetched each time the submenu opens.
 * Configure decides whether the menu is shown at all and, if so, hands back an instance that owns
 * the menu's children until Dispose. Opening the submenu swaps a placeholder hint for one
 * clickable item per eligible device, and clicking one sends the captured text once through the
 * send delegate and reports the outcome. Every step rechecks that the host's sync options object
 * is still the one captured here, because the delegates came from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ValroTra.Models;
using ValroTra.Utilities;

namespace ValroTra.Clipboard.UI;

internal sealed class ClipboardDeviceSendMenu : IDisposable
{
    private readonly MenuItem _menu;
    private readonly ClipboardRealtimeSyncOptions _options;
    private readonly Func<CancellationToken, Task<IReadOnlyList<string>>> _getDevices;
    private readonly Func<string, string, CancellationToken, Task<ClipboardSyncSendResult>> _send;
    private readonly Func<bool> _beginSend;
    private readonly CancellationTokenSource _closeCancellation = new();
    /// <summary>
    /// Holds the text to send; it becomes null after the first send or after Dispose, and that
    /// blocks any later open or click.
    /// </summary>
    private string? _text;
    /// <summary>
    /// Stops a second fetch from starting while one is still awaited.
    /// </summary>
    private bool _loading;
    private bool _disposed;

    private ClipboardDeviceSendMenu(
        MenuItem menu,
        string text,
        ClipboardRealtimeSyncOptions options,
        Func<CancellationToken, Task<IReadOnlyList<string>>> getDevices,
        Func<string, string, CancellationToken, Task<ClipboardSyncSendResult>> send,
        Func<bool> beginSend)
    {
        _menu = menu;
        _text = text;
        _options = options;
        _getDevices = getDevices;
        _send = send;
        _beginSend = beginSend;
        // Gives the menu a child from the start, so it acts as a submenu header before any device
        // list exists.
        SetHint("正在获取电脑列表…");
        _menu.SubmenuOpened += OnSubmenuOpened;
    }

    internal static ClipboardDeviceSendMenu? Configure(
        MenuItem? menu,
        IReadOnlyList<ClipboardItem> items,
        Func<bool> beginSend)
    {
        // The menu is shown only for exactly one text item with non-empty text, and only while the
        // host supplies both the device-list and send delegates; otherwise it is collapsed and no
        // instance exists to dispose.
        if (menu == null)
            return null;

        var options = ClipboardWindowHost.CurrentRealtimeSyncOptions;
        if (items.Count == 1 &&
            items[0] is TextClipboardItem { Text.Length: > 0 } textItem &&
            options.GetSyncDevicesAsync != null &&
            options.SendTextToDeviceAsync != null)
        {
            menu.Visibility = Visibility.Visible;
            return new ClipboardDeviceSendMenu(
                menu,
                textItem.Text,
                options,
                options.GetSyncDevicesAsync,
                options.SendTextToDeviceAsync,
                beginSend);
        }

        menu.Visibility = Visibility.Collapsed;
        return null;
    }

    private async void OnSubmenuOpened(object sender, RoutedEventArgs args)
    {
        // SubmenuOpened bubbles up from nested items, so the Source check keeps only openings of
        // this menu itself.
        if (_disposed || _loading || _text == null || !ReferenceEquals(args.Source, _menu))
            return;
        if (!ReferenceEquals(ClipboardWindowHost.CurrentRealtimeSyncOptions, _options))
        {
            SetHint("同步设置已更改，请重新打开菜单");
            return;
        }

        _loading = true;
        SetHint("正在获取电脑列表…");
        var cancellation = _closeCancellation.Token;
        try
        {
            // WaitAsync ties the wait to the close token even if the getter ignores it, so Dispose
            // ends the wait and the catch below stays silent once disposed.
            var devices = await _getDevices(cancellation).WaitAsync(cancellation);
            if (_disposed)
                return;
            if (!ReferenceEquals(ClipboardWindowHost.CurrentRealtimeSyncOptions, _options))
            {
                SetHint("同步设置已更改，请重新打开菜单");
                return;
            }

            var targets = new List<MenuItem>();
            // The case-insensitive Distinct keeps the first spelling, so "Desk" and "DESK" give a
            // single item.
            foreach (var device in devices
                .Where(IsTargetDevice)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var item = new MenuItem
                {
                    Header = new TextBlock { Text = device },
                    Tag = device,
                    Focusable = false
                };
                item.Click += OnDeviceClick;
                targets.Add(item);
            }
            if (targets.Count == 0)
            {
                SetHint("没有可用的其他电脑");
                return;
            }
            ReplaceItems(targets);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!_disposed)
                SetHint("无法获取电脑列表，重新打开可重试");
        }
        finally
        {
            _loading = false;
        }
    }

    private bool IsTargetDevice(string device)
    {
        // Rejects names that are blank, longer than 160 characters, padded with spaces (" PC"
        // fails the Trim check), start with '!', contain '*' or hold control characters, and
        // finally the name of this computer itself, compared case-insensitively.
        if (string.IsNullOrWhiteSpace(device) || device.Length > 160 ||
            device.Trim() != device || device[0] == '!' || device.Contains('*') ||
            device.Any(char.IsControl))
        {
            return false;
        }
        return !string.Equals(device, _options.SourceDevice, StringComparison.OrdinalIgnoreCase);
    }

    private async void OnDeviceClick(object sender, RoutedEventArgs args)
    {
        if (_disposed || _text == null ||
            sender is not MenuItem { Tag: string device } menuItem ||
            !_menu.Items.Contains(menuItem))
        {
            return;
        }
        if (!ReferenceEquals(ClipboardWindowHost.CurrentRealtimeSyncOptions, _options))
        {
            AppHelper.ShowWarning("同步设置已更改，请重新打开菜单后发送。");
            return;
        }
        // The caller's gate can refuse the send, and in that case the text stays available.
        if (!_beginSend())
            return;

        var text = _text;
        // Clearing the text before awaiting allows only one send per menu instance, even if the
        // user clicks again during the send.
        _text = null;
        AppHelper.ShowInformation($"正在发送到 {device}…");
        try
        {
            // CancellationToken.None lets the send go on after the menu closes and this object is
            // disposed.
            var result = await _send(text, device, CancellationToken.None);
            if (!result.Success)
                AppHelper.ShowWarning(string.IsNullOrWhiteSpace(result.Message) ? $"{device}：发送结果未确认。" : result.Message);
            else if (result.ConfirmedSaved)
                AppHelper.ShowSuccess($"{device} 已保存到剪贴板历史。");
            else
                AppHelper.ShowInformation($"已派发给 {device}，尚未确认对方保存。");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            AppHelper.ShowWarning($"{device}：发送结果未确认。");
        }
    }

    private void SetHint(string hint)
    {
        var item = new MenuItem
        {
            Header = hint,
            IsEnabled = false,
            Focusable = false
        };
        ReplaceItems([item]);
    }

    private void ReplaceItems(IReadOnlyList<MenuItem> items)
    {
        // New items are added before old ones are removed, so the open submenu always has
        // children. With one hint and three devices, the count goes up to 4 and then index 0 is
        // removed once.
        var oldCount = _menu.Items.Count;
        foreach (var item in items)
            _menu.Items.Add(item);
        for (var i = 0; i < oldCount; i++)
        {
            if (_menu.Items[0] is MenuItem old)
                old.Click -= OnDeviceClick;
            _menu.Items.RemoveAt(0);
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing, which keeps the token source from being cancelled after it
        // has been disposed.
        if (_disposed)
            return;

        _disposed = true;
        _text = null;
        _menu.SubmenuOpened -= OnSubmenuOpened;
        foreach (var item in _menu.Items.OfType<MenuItem>())
            item.Click -= OnDeviceClick;
        _menu.Items.Clear();

        // Cancels any device fetch still in flight.
        _closeCancellation.Cancel();
        _closeCancellation.Dispose();
    }
}
