/*
 * Shows and edits clipboard-pet settings in a window that works on its own clone of the settings.
 * Each user edit updates the clone, then raises SettingsChanged with a normalized fresh copy, so
 * subscribers never hold the window's instance. The pet list is built from installed packages,
 * keeping only those whose idle preview frame loads. A user pick raises PetSelected; a
 * programmatic restore does not. Foreground-window details come in through UpdateForegroundWindow,
 * which may be called from any thread, and drive both the info fields and whether the current app
 * can be added as a hide rule.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WpfButton = System.Windows.Controls.Button;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using ValroTra.Utilities.Win32;

namespace ValroTra.Clipboard.Pet;

internal sealed partial class ClipboardPetManagerWindow : Window
{
    /// <summary>
    /// Private clone owned by this window; callers only ever receive further clones through
    /// SettingsChanged.
    /// </summary>
    private readonly ClipboardPetSettings _settings;
    /// <summary>
    /// Null when no usable foreground window is known; both the add button handler and
    /// UpdateRuleState derive a hide rule from it.
    /// </summary>
    private ForegroundWindowInfo? _foregroundWindow;
    /// <summary>
    /// Set in OnClosed so late calls from outside no longer touch the window, since showing a
    /// closed WPF window throws.
    /// </summary>
    private bool _isClosed;
    /// <summary>
    /// True only while RestoreSelectedPet changes the selection, so that change is not echoed back
    /// through PetSelected.
    /// </summary>
    private bool _isRestoringPetSelection;

    internal ClipboardPetManagerWindow(ClipboardPetSettings settings, ForegroundWindowInfo? foregroundWindow)
    {
        // Cloned so that edits here stay private until RaiseSettingsChanged publishes a copy.
        _settings = settings.Clone();

        InitializeComponent();
        ShowRecentItemsCheckBox.IsChecked = _settings.ShowRecentItemsOnHover;
        HideWhenFullScreenCheckBox.IsChecked = _settings.HideWhenForegroundIsFullScreen;
        HiddenApplicationsListBox.ItemsSource = _settings.HiddenApplications;
        DataContext = _settings;
        RecentItemCountEditor.Value = _settings.RecentItemCount;

        // A package whose sprite sheet yields no idle frame gets a null preview and is dropped
        // here, so the list shows only pets with a preview.
        var pets = ClipboardPetPackageLoader.LoadInstalledPets()
            .Select(CreatePetChoice)
            .Where(static choice => choice.Preview is not null)
            .ToArray();
        PetListBox.ItemsSource = pets;
        // Picks the last used pet by case-insensitive id, else the first pet, else nothing. No
        // handler can be attached to PetSelected before the constructor returns, so any
        // SelectionChanged raised here invokes nobody.
        PetListBox.SelectedItem = pets.FirstOrDefault(choice => string.Equals(choice.Id, ClipboardPetWindowStateStore.LoadLastPetId(), StringComparison.OrdinalIgnoreCase))
            ?? pets.FirstOrDefault();

        UpdateForegroundWindow(foregroundWindow);
        UpdateRuleState();
    }

    internal event Action<ClipboardPetSettings>? SettingsChanged;

    internal event Action<string>? PetSelected;

    /// <summary>
    /// Zero until the native window exists, that is before the first Show.
    /// </summary>
    internal nint Handle => new System.Windows.Interop.WindowInteropHelper(this).Handle;

    internal void RestoreSelectedPet(string petId)
    {
        var restoredPet = PetListBox.Items.OfType<PetChoice>()
            .FirstOrDefault(item => string.Equals(item.Id, petId, StringComparison.OrdinalIgnoreCase));
        // Reset in finally so an exception from a selection handler cannot leave later user picks
        // muted. An unknown id makes restoredPet null and clears the selection.
        _isRestoringPetSelection = true;
        try
        {
            PetListBox.SelectedItem = restoredPet;
        }
        finally
        {
            _isRestoringPetSelection = false;
        }
    }

    internal void ShowAndActivate(ForegroundWindowInfo? foregroundWindow)
    {
        if (_isClosed)
        {
            return;
        }

        // Ignores reports that this manager window is in the foreground, so activating it does not
        // replace the displayed target app with itself.
        if (foregroundWindow is not null && !IsOwnWindow(foregroundWindow)) UpdateForegroundWindow(foregroundWindow);
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    internal bool IsOwnWindow(ForegroundWindowInfo? window)
    {
        var handle = Handle;
        // A zero handle means no native window yet, so nothing can match.
        return window is not null && handle != nint.Zero && window.Handle == handle;
    }

    internal void UpdateForegroundWindow(ForegroundWindowInfo? window)
    {
        if (_isClosed)
        {
            return;
        }

        // Calls from other threads are re-posted asynchronously to the UI thread; the posted call
        // checks _isClosed again when it runs.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => UpdateForegroundWindow(window));
            return;
        }

        // Empty info is treated like none, which shows placeholders and disables adding a rule.
        _foregroundWindow = window is null || window.IsEmpty ? null : window;
        var value = _foregroundWindow;
        // For example, exe "notepad.exe" with title "a.txt" shows "notepad.exe · a.txt"; a blank
        // title shows only the exe name.
        ForegroundSummaryTextBlock.Text = value is null
            ? "等待前台窗口"
            : string.IsNullOrWhiteSpace(value.Title) ? value.ExeName : $"{value.ExeName} · {value.Title}";
        ProcessNameTextBox.Text = value?.ProcessName ?? "-";
        ProcessIdTextBox.Text = value is null ? "-" : value.Pid.ToString();
        ExeNameTextBox.Text = EmptyAsFallback(value?.ExeName, "-");
        ExePathTextBox.Text = EmptyAsFallback(value?.ExePath, "-");
        WindowTitleTextBox.Text = EmptyAsFallback(value?.Title, "-");
        ClassNameTextBox.Text = EmptyAsFallback(value?.ClassName, "-");
        HandleTextBox.Text = value is null ? "-" : $"0x{value.Handle.ToInt64():X}";
        UpdateRuleState();
    }

    protected override void OnClosed(EventArgs e)
    {
        _isClosed = true;
        base.OnClosed(e);
    }

    private void ShowRecentItemsCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // The third, null check state counts as unchecked.
        _settings.ShowRecentItemsOnHover = ShowRecentItemsCheckBox.IsChecked ?? false;
        RaiseSettingsChanged();
    }

    private void HideWhenFullScreenCheckBox_Click(object sender, RoutedEventArgs e)
    {
        _settings.HideWhenForegroundIsFullScreen = HideWhenFullScreenCheckBox.IsChecked ?? false;
        RaiseSettingsChanged();
    }

    private void RecentItemCountEditor_LostFocus(object sender, RoutedEventArgs e)
    {
        _settings.Normalize();
        RaiseSettingsChanged();
    }

    private void PetListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips restores, pure deselection (no added item) and changes that add several items at
        // once.
        if (_isRestoringPetSelection || e.AddedItems.Count != 1 || e.AddedItems[0] is not PetChoice pet)
        {
            return;
        }

        PetSelected?.Invoke(pet.Id);
    }

    private void AddCurrentAppButton_Click(object sender, RoutedEventArgs e)
    {
        var rule = ClipboardPetHideRule.FromWindow(_foregroundWindow);
        // The button is normally disabled in both cases, but the handler rechecks so a stale click
        // adds no duplicate.
        if (rule is null || HasRule(rule))
        {
            return;
        }

        _settings.HiddenApplications.Add(rule);
        // The list is reused as ItemsSource, so the view is refreshed by hand after each change.
        HiddenApplicationsListBox.Items.Refresh();
        UpdateRuleState();
        RaiseSettingsChanged();
    }

    private void RemoveRuleButton_Click(object sender, RoutedEventArgs e)
    {
        // The rule comes from the clicked button's DataContext in the item template; if it is no
        // longer in the list, nothing changes and nothing is raised.
        if (sender is not WpfButton { DataContext: ClipboardPetHideRule rule } || !_settings.HiddenApplications.Remove(rule))
        {
            return;
        }

        HiddenApplicationsListBox.Items.Refresh();
        UpdateRuleState();
        RaiseSettingsChanged();
    }

    private void RaiseSettingsChanged()
    {
        _settings.Normalize();
        // A fresh clone per event keeps subscribers from mutating the window's copy.
        SettingsChanged?.Invoke(_settings.Clone());
    }

    private void UpdateRuleState()
    {
        var count = _settings.HiddenApplications.Count;
        RuleCountTextBlock.Text = $"{count} 个应用";
        EmptyRulesTextBlock.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var rule = ClipboardPetHideRule.FromWindow(_foregroundWindow);
        var hasRule = rule is not null && HasRule(rule);
        // Enabled only when the foreground window yields a rule not already listed; the label
        // switches to the already-hidden text once it is listed.
        AddCurrentAppButton.IsEnabled = rule is not null && !hasRule;
        AddCurrentAppButtonText.Text = hasRule ? "已在此应用中隐藏" : "在此应用中隐藏";
    }

    private bool HasRule(ClipboardPetHideRule rule)
    {
        // Duplicates are found by Identity, compared case-insensitively.
        return _settings.HiddenApplications.Any(existing => string.Equals(existing.Identity, rule.Identity, StringComparison.OrdinalIgnoreCase));
    }

    private static string EmptyAsFallback(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

    private static PetChoice CreatePetChoice(ClipboardPetPackage package)
    {
        System.Windows.Media.Imaging.BitmapSource? preview = null;
        try
        {
            // Only the first idle frame is used as the preview; the listed load failures leave it
            // null.
            preview = ClipboardPetSpriteSheet.Load(package.SpritesheetPath).GetFrames(ClipboardPetAnimationState.Idle).FirstOrDefault();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException or ArgumentException or OutOfMemoryException)
        {
            // 单个坏包不影响预览窗口。宠物加载阶段会提供明确错误。
        }

        return new PetChoice(package.Id, package.DisplayName, preview);
    }

    internal sealed record PetChoice(string Id, string DisplayName, System.Windows.Media.Imaging.BitmapSource? Preview);
}
