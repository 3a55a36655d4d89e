/*
 * Fills an item's context menu each time it opens, from a ClipboardItemMenuContext: paste, copy,
 * edit, pin, add to a common group or a new one, delete, the image actions, file preview and send
 * to another computer. Entries that do not apply to the items or the scope are left out. Every
 * action rechecks the context and the caller's gate when clicked, runs through the caller's
 * interaction runner (the window keeps its deactivation handling off meanwhile) and reports a
 * failure instead of throwing into the menu.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ValroTra.Clipboard.Services;
using ValroTra.Clipboard.ViewModels;
using ValroTra.Clipboard.Views;
using ValroTra.Utilities;

namespace ValroTra.Clipboard.UI;

internal sealed class ClipboardItemMenuController : IDisposable
{
    private readonly Window? _owner;
    private readonly Action<Action> _runInteraction;
    private readonly Func<bool> _canRun;
    /// <summary>
    /// The send submenu of the menu configured last; replaced on each Configure.
    /// </summary>
    private ClipboardDeviceSendMenu? _deviceSendMenu;
    private bool _disposed;

    /// <summary>
    /// Without an owner, dialogs and viewers take the window the menu opened over.
    /// </summary>
    internal ClipboardItemMenuController()
        : this(null, null, null)
    {
    }

    internal ClipboardItemMenuController(Window? owner, Action<Action>? runInteraction, Func<bool>? canRun)
    {
        _owner = owner;
        _runInteraction = runInteraction ?? (action => action());
        _canRun = canRun ?? (() => true);
    }

    internal void Configure(ContextMenu menu, ClipboardItemMenuContext context)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _deviceSendMenu?.Dispose();
        _deviceSendMenu = null;
        menu.Items.Clear();

        var items = context.Items;
        var viewModel = context.ViewModel;
        var session = viewModel?.Session ?? ClipboardWindowHost.CurrentSession;
        var single = items.Count == 1 ? items[0] : null;
        var isRecent = context.Scope == ClipboardItemMenuScope.Recent;
        var enabled = context.CanExecute && _canRun();
        if (items.Count == 0) return;

        Add(menu, "粘贴", enabled, context, () => Paste(menu, context));
        Add(menu, "复制", enabled && session != null, context, () => session!.CopyItems(items));
        if (items.Any(item => item is TextClipboardItem))
            Add(menu, "复制为纯文本", enabled && session != null, context, () => session!.CopyItemsAsText(items));
        if (items.Any(item => item is FileClipboardItem))
            Add(menu, "复制文件路径", enabled && session != null, context, () => session!.CopyFilePathsAsText(items));

        if (viewModel != null)
        {
            menu.Items.Add(new Separator());
            if (!isRecent && single != null)
            {
                Add(menu, "编辑", enabled, context, () =>
                {
                    viewModel.SelectedItem = single;
                    viewModel.EditSelected();
                });
            }
            if (context.Scope == ClipboardItemMenuScope.History && items.All(viewModel.Items.Contains))
                Add(menu, items.All(item => item.IsPinned) ? "取消置顶" : "置顶", enabled, context, () => viewModel.TogglePinned(items));
            menu.Items.Add(CreateAddToCommonMenu(menu, context, viewModel, enabled));
            if (!isRecent)
                Add(menu, "删除", enabled, context, () => viewModel.DeleteItems(items));
        }

        AddImageActions(menu, context, single, enabled);
        if (context.PreviewFileAction != null && context.PreviewFilePath != null)
            Add(menu, "预览文件", enabled, context, () => context.PreviewFileAction(context.PreviewFilePath));

        var sendMenu = new MenuItem { Header = "发送到其他电脑", IsEnabled = enabled };
        _deviceSendMenu = ClipboardDeviceSendMenu.Configure(sendMenu, items, () => !_disposed && context.CanExecute && _canRun());
        if (_deviceSendMenu != null) menu.Items.Add(sendMenu);
    }

    private void AddImageActions(ContextMenu menu, ClipboardItemMenuContext context, ClipboardItem? single, bool enabled)
    {
        if (single == null) return;
        var viewable = ClipboardImageActions.GetViewableImagePath(single) != null
                       || ClipboardImageActions.GetOcrImagePath(single) != null;
        if (!viewable && single is not TextClipboardItem { Text.Length: > 0 } && single is not ImageClipboardItem) return;

        menu.Items.Add(new Separator());
        if (viewable)
            Add(menu, "贴图", enabled, context, () => CreateImageActions(menu).ShowImage(single), report: false);
        if (single is TextClipboardItem { Text.Length: > 0 } text)
            Add(menu, "生成二维码", enabled, context, () => CreateImageActions(menu).ShowQrCode(text), report: false);
        if (single is ImageClipboardItem image)
        {
            Add(menu, "识别图片文字", enabled, context, () => CreateImageActions(menu).RecognizeText(image), report: false);
            Add(menu, "图片另存为", enabled, context, () => CreateImageActions(menu).SaveImageAs(image), report: false);
        }
    }

    /// <summary>
    /// Groups to copy the items into, then a new group made through CreateCommonGroupDialog.
    /// </summary>
    private MenuItem CreateAddToCommonMenu(ContextMenu menu, ClipboardItemMenuContext context,
        ClipboardWindowViewModel viewModel, bool enabled)
    {
        var addMenu = new MenuItem { Header = "添加到常用", IsEnabled = enabled };
        foreach (var group in viewModel.CommonGroups)
            Add(addMenu, group.Title, enabled, context, () => viewModel.AddItemsToCommonGroup(context.Items, group));
        if (viewModel.CommonGroups.Count > 0) addMenu.Items.Add(new Separator());
        Add(addMenu, "新建分组…", enabled, context, () =>
        {
            var owner = ResolveOwner(menu);
            var sourcePath = viewModel.GetForegroundSourcePathForUi(owner == null ? 0 : new WindowInteropHelper(owner).Handle);
            var result = CreateCommonGroupDialog.Show(
                owner,
                sourcePath,
                context.Items is [TextClipboardItem or CustomFormatClipboardItem]);
            if (result != null && !viewModel.TryCreateCommonGroupFromItems(context.Items, result.GroupTitle,
                    result.ItemTitle, result.BindForegroundProcess, sourcePath, out var error))
            {
                AppHelper.ShowWarning(error ?? "无法创建常用分组。");
            }
        });
        return addMenu;
    }

    /// <summary>
    /// The pet's panel pastes a history item without activating anything; the window pastes into
    /// the window that had focus before it.
    /// </summary>
    private void Paste(ContextMenu menu, ClipboardItemMenuContext context)
    {
        if (context.Scope == ClipboardItemMenuScope.Recent || context.ViewModel == null)
        {
            _ = ClipboardWindowHost.PasteHistoryItemWithoutActivationAsync(context.Item.Id);
            return;
        }

        var viewModel = context.ViewModel;
        var owner = ResolveOwner(menu);
        var target = viewModel.GetPasteTargetHwnd(owner == null ? 0 : new WindowInteropHelper(owner).Handle);
        _ = PasteAsync(viewModel, context.Items, target);
    }

    private static async Task PasteAsync(ClipboardWindowViewModel viewModel, IReadOnlyList<ClipboardItem> items, nint target)
    {
        try
        {
            var result = await viewModel.PasteItemsAsync(items, target, true, CancellationToken.None);
            if (result != ClipboardPasteResult.Success)
                AppHelper.ShowWarning($"粘贴未完成：{result}");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            AppHelper.ShowWarning("粘贴失败：" + exception.Message);
        }
    }

    private ClipboardImageActions CreateImageActions(ContextMenu menu) =>
        new(ResolveOwner(menu) ?? throw new InvalidOperationException("没有可用的窗口。"), _runInteraction);

    private Window? ResolveOwner(ContextMenu menu) =>
        _owner ?? (menu.PlacementTarget is { } target ? Window.GetWindow(target) : null) ?? Application.Current?.MainWindow;

    /// <summary>
    /// Adds an entry whose click rechecks the context and the gate. With report set, a failure
    /// becomes a warning; the image actions report their own.
    /// </summary>
    private void Add(ItemsControl parent, string header, bool enabled, ClipboardItemMenuContext context,
        Action action, bool report = true)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        item.Click += (_, e) =>
        {
            e.Handled = true;
            if (_disposed || !context.CanExecute || !_canRun()) return;
            try
            {
                if (report) _runInteraction(action);
                else action();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                AppHelper.ShowWarning($"{header.TrimEnd('…')}失败：{exception.Message}");
            }
        };
        parent.Items.Add(item);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _deviceSendMenu?.Dispose();
        _deviceSendMenu = null;
    }
}
