/*
 * Captures the entries a context menu acts on when it opens, together with the view model, the
 * group selected at that moment and the file preview hook. It then reports whether the menu's
 * actions may still run, based on the session state and the view now shown. With no view model,
 * the actions are always allowed.
 */
using ValroTra.Clipboard.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValroTra.Clipboard.UI;

internal sealed class ClipboardItemMenuContext
{
    private readonly CommonGroup _sourceGroup;

    internal ClipboardItemMenuContext(
        ClipboardWindowViewModel viewModel,
        ClipboardItem item,
        IReadOnlyList<ClipboardItem> items,
        ClipboardItemMenuScope scope)
    {
        // The items are copied into a read-only array, so later changes to the caller's list do
        // not change what the menu acts on.
        ArgumentNullException.ThrowIfNull(items);
        ViewModel = viewModel;
        Item = item;
        Items = Array.AsReadOnly(items.ToArray());
        Scope = scope;
        // CanExecute compares this captured group with the current selection for the Common scope,
        // so choosing another group after the menu opens disables its actions.
        _sourceGroup = viewModel?.SelectedCommonGroup;
        PreviewFileAction = ClipboardWindowHost.FilePreviewAction;
        // A preview path is looked up only when exactly one file entry is targeted; in every other
        // case it stays null.
        PreviewFilePath = items.Count == 1 && item is FileClipboardItem
            ? ClipboardTransferDataBuilder.GetFirstExistingPath(items)
            : null;
    }

    internal ClipboardWindowViewModel ViewModel { get; }
    internal ClipboardItem Item { get; }
    internal IReadOnlyList<ClipboardItem> Items { get; }
    internal ClipboardItemMenuScope Scope { get; }
    internal Action<string> PreviewFileAction { get; }
    internal string PreviewFilePath { get; }
    // 保留中の遅延終了中は、引き継ぎ不要の破壊的操作・D&D を無効化する。
    internal bool CanExecute =>
        ViewModel == null ||
        (!ViewModel.Session.IsClosed &&
        !ViewModel.Session.IsClosing &&
        (Scope switch
        {
            ClipboardItemMenuScope.History => ViewModel.IsClipboardView || ViewModel.IsCommonOverviewVisible,
            ClipboardItemMenuScope.Common => ViewModel.IsCommonView &&
                                             !ViewModel.IsCommonOverviewVisible &&
                                             ReferenceEquals(_sourceGroup, ViewModel.SelectedCommonGroup),
            ClipboardItemMenuScope.CommonOverview => ViewModel.IsCommonOverviewVisible,
            _ => true
        }));
}
