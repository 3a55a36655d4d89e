/*
 * Shows the pet settings window and reports user edits to its owner. The constructor works on a
 * private clone of the settings, loads the installed pets as preview tiles and selects the
 * last-used one. Edits raise SettingsChanged with a normalized clone, and pet picks raise
 * PetSelected. The owner pushes foreground-window snapshots through UpdateForegroundWindow. Those
 * snapshots fill the read-only detail boxes and decide whether the "hide in this app" button is
 * enabled. After the window closes, _isClosed makes ShowAndActivate and UpdateForegroundWindow do
 * nothing.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using ValroTra.Utilities.Win32;
using MediaImaging = System.Windows.Media.Imaging;

namespace ValroTra.Clipboard.Pet;

internal sealed partial class ClipboardPetManagerWindow : Window
{
    private readonly ClipboardPetSettings _settings;
    private ForegroundWindowInfo? _foregroundWindow;
    private bool _isClosed;
    /// <summary>
    /// Set only while RestoreSelectedPet changes the selection, so that programmatic change does
    /// not raise PetSelected back to the owner.
    /// </summary>
    private bool _isRestoringPetSelection;

    internal ClipboardPetManagerWindow(
        ClipboardPetSettings settings,
        ForegroundWindowInfo? foregroundWindow)
    {
        // The window edits its own copy, so the caller's instance changes only through what
        // listeners do with SettingsChanged.
        _settings = settings.Clone();
        InitializeComponent();
        ShowRecentItemsCheckBox.IsChecked = _settings.ShowRecentItemsOnHover;
        HideWhenFullScreenCheckBox.IsChecked = _settings.HideWhenForegroundIsFullScreen;
        HiddenApplicationsListBox.ItemsSource = _settings.HiddenApplications;
        // The count editor binds TwoWay to RecentItemCount on this object, so typing writes
        // straight into _settings; the value is normalized and announced only on LostFocus.
        DataContext = _settings;
        RecentItemCountEditor.Value = _settings.RecentItemCount;
        // Packages whose idle preview could not be built get a null Preview from CreatePetChoice,
        // and this filter drops them so they cannot be chosen.
        PetListBox.ItemsSource = ClipboardPetPackageLoader.LoadInstalledPets()
            .Select(CreatePetChoice)
            .Where(choice => choice.Preview is not null)
            .ToArray();
        // Picks the pet whose id matches the stored last pet id, ignoring case, or else the first
        // tile; with no tiles the selection stays null.
        PetListBox.SelectedItem = PetListBox.ItemsSource.OfType<PetChoice>()
            .FirstOrDefault(choice => string.Equals(choice.Id, ClipboardPetWindowStateStore.LoadLastPetId(), StringComparison.OrdinalIgnoreCase))
            ?? PetListBox.Items.Cast<PetChoice>().FirstOrDefault();
        UpdateForegroundWindow(foregroundWindow);
        UpdateRuleState();
    }

    internal event Action<ClipboardPetSettings>? SettingsChanged;

    internal event Action<string>? PetSelected;

    internal nint Handle => new WindowInteropHelper(this).Handle;

    internal void RestoreSelectedPet(string petId)
    {
        // An unknown id gives null, which clears the selection.
        var selected = PetListBox.Items.OfType<PetChoice>()
            .FirstOrDefault(item => string.Equals(item.Id, petId, StringComparison.OrdinalIgnoreCase));
        _isRestoringPetSelection = true;
        try
        {
            PetListBox.SelectedItem = selected;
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

        // Activation makes this window the foreground, so its own handle is ignored to keep the
        // details showing the app the user came from.
        if (foregroundWindow is not null && !IsOwnWindow(foregroundWindow))
        {
            UpdateForegroundWindow(foregroundWindow);
        }

        if (!IsVisible)
        {
            Show();
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    /// <summary>
    /// Handle is zero until the window has been shown and has a native handle, so before then this
    /// is always false.
    /// </summary>
    internal bool IsOwnWindow(ForegroundWindowInfo window) =>
        window is not null && Handle != nint.Zero && window.Handle == Handle;

    internal void UpdateForegroundWindow(ForegroundWindowInfo? window)
    {
        if (_isClosed)
        {
            return;
        }

        // Snapshots may arrive from other threads; the call is queued on the UI thread, and the
        // re-entered call checks _isClosed again.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => UpdateForegroundWindow(window)));
            return;
        }

        // An empty snapshot counts as no foreground window, which shows the waiting text and
        // disables the add button.
        _foregroundWindow = window is { IsEmpty: false } ? window : null;
        ForegroundWindowInfo? value = _foregroundWindow;
        const string emptyText = "-";
        ForegroundSummaryTextBlock.Text = value is null
            ? "等待前台窗口"
            : (string.IsNullOrWhiteSpace(value.Title) ? value.ExeName : value.ExeName + " · " + value.Title);
        ProcessNameTextBox.Text = value?.ProcessName ?? emptyText;
        ProcessIdTextBox.Text = value is null ? emptyText : value.Pid.ToString();
        ExeNameTextBox.Text = EmptyAsFallback(value?.ExeName, emptyText);
        ExePathTextBox.Text = EmptyAsFallback(value?.ExePath, emptyText);
        WindowTitleTextBox.Text = EmptyAsFallback(value?.Title, emptyText);
        ClassNameTextBox.Text = EmptyAsFallback(value?.ClassName, emptyText);
        // Shows the handle in hex; a handle of 6699 displays as 0x1A2B.
        HandleTextBox.Text = value is not null ? $"0x{value.Handle.ToInt64():X}" : emptyText;
        UpdateRuleState();
    }

    protected override void OnClosed(EventArgs e)
    {
        _isClosed = true;
        base.OnClosed(e);
    }

    private void ShowRecentItemsCheckBox_Click(object sender, RoutedEventArgs e)
    {
        _settings.ShowRecentItemsOnHover = ShowRecentItemsCheckBox.IsChecked == true;
        RaiseSettingsChanged();
    }

    private void HideWhenFullScreenCheckBox_Click(object sender, RoutedEventArgs e)
    {
        _settings.HideWhenForegroundIsFullScreen = HideWhenFullScreenCheckBox.IsChecked == true;
        RaiseSettingsChanged();
    }

    private void RecentItemCountEditor_LostFocus(object sender, RoutedEventArgs e)
    {
        // RecentItemCount has already been written by the binding; normalizing here brings an
        // out-of-range typed count back into range before it is announced.
        _settings.Normalize();
        RaiseSettingsChanged();
    }

    private void PetListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a single newly selected pet counts, so a cleared selection or a restore never
        // reports a pet.
        if (_isRestoringPetSelection
            || e.AddedItems.Count != 1
            || e.AddedItems[0] is not PetChoice pet)
        {
            return;
        }

        PetSelected?.Invoke(pet.Id);
    }

    private void AddCurrentAppButton_Click(object sender, RoutedEventArgs e)
    {
        var rule = ClipboardPetHideRule.FromWindow(_foregroundWindow);
        // A null rule means the foreground snapshot yields no rule, and duplicates are found by
        // Identity without regard to case.
        if (rule is null || HasRule(rule))
        {
            return;
        }

        _settings.HiddenApplications.Add(rule);
        // Refresh makes the list show the changed collection, and UpdateRuleState then updates the
        // count, the empty hint and the button.
        HiddenApplicationsListBox.Items.Refresh();
        UpdateRuleState();
        RaiseSettingsChanged();
    }

    private void RemoveRuleButton_Click(object sender, RoutedEventArgs e)
    {
        // Each remove button takes its rule as DataContext from the item template.
        if (sender is Button { DataContext: ClipboardPetHideRule rule }
            && _settings.HiddenApplications.Remove(rule))
        {
            HiddenApplicationsListBox.Items.Refresh();
            UpdateRuleState();
            RaiseSettingsChanged();
        }
    }

    private void RaiseSettingsChanged()
    {
        _settings.Normalize();
        // Listeners get the result of Clone, not the working instance the window keeps editing.
        SettingsChanged?.Invoke(_settings.Clone());
    }

    private void UpdateRuleState()
    {
        int ruleCount = _settings.HiddenApplications.Count;
        RuleCountTextBlock.Text = ruleCount + " 个应用";
        EmptyRulesTextBlock.Visibility = ruleCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClipboardPetHideRule? currentRule = ClipboardPetHideRule.FromWindow(_foregroundWindow);
        // The button is disabled when no rule can be made from the foreground window or when that
        // app is already hidden, and its text then says so.
        bool hasCurrentRule = currentRule is not null && HasRule(currentRule);
        AddCurrentAppButton.IsEnabled = currentRule is not null && !hasCurrentRule;
        AddCurrentAppButtonText.Text = hasCurrentRule ? "已在此应用中隐藏" : "在此应用中隐藏";
    }

    private bool HasRule(ClipboardPetHideRule rule) =>
        _settings.HiddenApplications.Any(existing => string.Equals(
            existing.Identity,
            rule.Identity,
            StringComparison.OrdinalIgnoreCase));

    private static string EmptyAsFallback(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;

    private static PetChoice CreatePetChoice(ClipboardPetPackage package)
    {
        MediaImaging.BitmapSource? preview = null;
        try
        {
            // The preview is the first idle frame; an idle state with no frames also leaves it
            // null.
            preview = package.GetSpriteSheet().GetFrames(ClipboardPetAnimationState.Idle).FirstOrDefault();
        }
        catch (Exception ex) when (
            ex is IOException or InvalidDataException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException or OutOfMemoryException)
        {
        }

        return new PetChoice(package.Id, package.DisplayName, preview);
    }

    internal sealed record PetChoice(string Id, string DisplayName, MediaImaging.BitmapSource? Preview);
}
