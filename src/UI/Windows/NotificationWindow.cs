/*
 * Shows up to five notice cards in a borderless, topmost window that opens without activation,
 * grows to fit its content height and sits centred near the bottom of one monitor's work area. Add
 * builds a card, shows the window, drops the oldest cards until the stack fits, places the window,
 * and starts a shared 100 ms timer. The timer counts down each card's five seconds while the
 * pointer is not over it. A click runs the card's callback or copies its text, then fades the card
 * out. The window closes itself once the list and the visuals are both empty, and Closed clears
 * state so late fade callbacks do nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ValroTra.Utilities;
using ValroTra.Utilities.Win32;

namespace ValroTra.UI.Windows;

partial class NotificationWindow
{
    /// <summary>
    /// Width plus two shadow margins gives 400 logical units, matching the XAML Width and the
    /// 10-unit ItemsControl margin that leaves room for the drop shadows.
    /// </summary>
    private const double NotificationWidth = 380;
    private const double ShadowMargin = 10;
    private const double ScreenMargin = 16;
    /// <summary>
    /// Gap between the visible card bottom and the work-area bottom; ShadowMargin is subtracted
    /// because the window edge lies 10 units below the cards.
    /// </summary>
    private const double VisibleBottomOffset = 20;
    private const int MaximumNotificationCount = 5;
    private const int MaximumDisplayLineCount = 6;
    /// <summary>
    /// Counted in text elements, not chars, so combining sequences are never split.
    /// </summary>
    private const int MaximumDisplayTextElementCount = 180;
    private const uint MonitorDefaultToNearest = NativeMethods.MONITOR_DEFAULTTONEAREST;
    private static readonly TimeSpan NotificationLifetime = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Card model bound by the item template; Message is kept whole for the clipboard, while
    /// DisplayMessage is the shortened text on screen.
    /// </summary>
    private sealed class NotificationItem
    {
        internal NotificationItem(string message, Action? callback, NotificationAppearance appearance)
        {
            Message = message;
            DisplayMessage = CreateDisplayMessage(message);
            Callback = callback;
            Background = appearance.Background;
            Accent = appearance.Accent;
            Icon = appearance.Icon;
        }

        public string Message { get; }

        public string DisplayMessage { get; }

        internal Action? Callback { get; }

        public Brush Background { get; }

        public Brush Accent { get; }

        public string Icon { get; }

        /// <summary>
        /// Counts down only while the card is not hovered.
        /// </summary>
        internal TimeSpan Remaining { get; set; } = NotificationLifetime;
    }

    private readonly List<NotificationItem> _cards = [];
    private readonly DispatcherTimer _lifetimeTimer;
    /// <summary>
    /// Work area in physical pixels of the monitor chosen at construction, so every card in this
    /// window appears on the same monitor; null means the primary work area from SystemParameters
    /// is used.
    /// </summary>
    private readonly RECT? _targetWorkArea;
    private nint _handle;
    /// <summary>
    /// Stopwatch timestamp of the previous tick, so elapsed time is measured rather than assumed
    /// from the interval.
    /// </summary>
    private long _lastLifetimeTick;
    private bool _isClosed;
    /// <summary>
    /// Guards re-entry: setting Width inside Reposition raises SizeChanged, which calls Reposition
    /// again.
    /// </summary>
    private bool _isRepositioning;

    internal NotificationWindow()
    {
        _targetWorkArea = ResolveTargetWorkArea();
        InitializeComponent();
        _lifetimeTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _lifetimeTimer.Tick += OnLifetimeTimerTick;
    }

    internal void Add(string message, Action? callback, NotificationAppearance appearance)
    {
        // Evicts oldest cards without animation so the count never passes five; with five shown, a
        // sixth removes the first.
        while (_cards.Count >= MaximumNotificationCount)
        {
            Remove(_cards[0], animate: false);
        }

        NotificationItem card = new(message, callback, appearance);
        _cards.Add(card);
        NotificationItems.Items.Add(card);
        if (!IsVisible)
        {
            Show();
        }

        // Forces layout so ActualHeight includes the new card before trimming and positioning.
        UpdateLayout();
        TrimToAvailableHeight();
        Reposition();
        // Does nothing if the timer already runs, so older cards keep their remaining time.
        StartLifetimeTimer();
    }

    private void Remove(NotificationItem card, bool animate)
    {
        // A card already removed, for example by the timer while its click fade runs, is ignored
        // here.
        if (!_cards.Remove(card))
        {
            return;
        }

        FrameworkElement? container = GetContainer(card);
        if (container is not null)
        {
            // A fading card stops taking clicks and hover.
            container.IsHitTestVisible = false;
        }

        // The window may stay visible while the last card fades, but nothing is left to count
        // down.
        if (_cards.Count == 0)
        {
            _lifetimeTimer.Stop();
        }

        // With no generated container there is nothing to fade, so the item goes at once.
        if (!animate || container is null)
        {
            RemoveVisual(card);
            return;
        }

        DoubleAnimation animation = new()
        {
            From = container.Opacity,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(140),
            EasingFunction = new QuadraticEase
            {
                EasingMode = EasingMode.EaseIn
            }
        };
        // The card has already left _cards, but its visual stays until the fade ends;
        // CloseWhenEmpty waits for both.
        animation.Completed += (_, _) => RemoveVisual(card);
        container.BeginAnimation(OpacityProperty, animation);
    }

    private void RemoveVisual(NotificationItem card)
    {
        // After Closed the items are already cleared.
        if (_isClosed)
        {
            return;
        }

        NotificationItems.Items.Remove(card);
        CloseWhenEmpty();
    }

    private FrameworkElement? GetContainer(NotificationItem card) =>
        NotificationItems.ItemContainerGenerator.ContainerFromItem(card) as FrameworkElement;

    private void CloseWhenEmpty()
    {
        if (!_isClosed && _cards.Count == 0 && NotificationItems.Items.Count == 0)
        {
            Close();
        }
    }

    /// <summary>
    /// Lifts MaxHeight so ActualHeight measures the whole stack, drops oldest cards until it fits,
    /// and always keeps one card, which MaxHeight may then clip.
    /// </summary>
    private void TrimToAvailableHeight()
    {
        double availableHeight = GetMaximumWindowHeight();
        MaxHeight = double.PositiveInfinity;
        UpdateLayout();

        while (_cards.Count > 1 && ActualHeight > availableHeight)
        {
            Remove(_cards[0], animate: false);
            UpdateLayout();
        }

        MaxHeight = availableHeight;
    }

    private double GetMaximumWindowHeight()
    {
        if (_targetWorkArea is RECT workArea)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // Work-area pixels are turned into logical units; for example, 1040 px at 150% gives
            // 693.3, less 32 for margins is 661.3.
            return Math.Max(1, workArea.Height / dpi.DpiScaleY - ScreenMargin * 2);
        }

        return Math.Max(1, SystemParameters.WorkArea.Height - ScreenMargin * 2);
    }

    private void Reposition()
    {
        if (_isClosed || !IsVisible || _isRepositioning)
        {
            return;
        }

        _isRepositioning = true;
        try
        {
            // Native placement needs the handle from SourceInitialized; until then, or if it
            // fails, the primary work area is used.
            if (_targetWorkArea is RECT workArea
                && _handle != IntPtr.Zero
                && RepositionInWorkArea(workArea))
            {
                return;
            }

            RepositionInPrimaryWorkArea();
        }
        finally
        {
            _isRepositioning = false;
        }
    }

    /// <summary>
    /// Places the window in physical pixels with SetWindowPos, because the monitor work area is in
    /// pixels; returns false when the window rectangle is unavailable.
    /// </summary>
    private bool RepositionInWorkArea(RECT workArea)
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        double availableWidth = Math.Max(1, workArea.Width / dpi.DpiScaleX - ScreenMargin * 2);
        // For example, a 1280 px monitor at 200% gives 640 − 32 = 608 units, so Width becomes
        // min(400, 608) = 400.
        double logicalWidth = Math.Min(NotificationWidth + ShadowMargin * 2, availableWidth);
        // The 0.5 tolerance skips rounding noise that would otherwise raise SizeChanged again.
        if (Math.Abs(Width - logicalWidth) > 0.5)
        {
            Width = logicalWidth;
        }

        if (!NativeMethods.GetWindowRect(_handle, out RECT windowRect) || windowRect.IsEmpty)
        {
            return false;
        }

        int physicalHeight = Math.Max(
            1,
            (int)Math.Round(ActualHeight * dpi.DpiScaleY, MidpointRounding.AwayFromZero));
        // At 150% the offset is (20 − 10) × 1.5 = 15 px.
        int visibleBottomMargin = (int)Math.Round(
            (VisibleBottomOffset - ShadowMargin) * dpi.DpiScaleY,
            MidpointRounding.AwayFromZero);

        int left = workArea.Left + (workArea.Width - windowRect.Width) / 2;
        // Clamped to the work-area top so a tall stack never starts above the screen.
        int top = Math.Max(
            workArea.Top,
            workArea.Bottom - physicalHeight - visibleBottomMargin);
        // Size stays as WPF laid it out; z-order and activation are left unchanged.
        return NativeMethods.SetWindowPos(
            _handle,
            IntPtr.Zero,
            left,
            top,
            0,
            0,
            SetWindowPosFlags.SWP_NOSIZE
            | SetWindowPosFlags.SWP_NOZORDER
            | SetWindowPosFlags.SWP_NOACTIVATE);
    }

    /// <summary>
    /// Same placement in logical units on the primary work area.
    /// </summary>
    private void RepositionInPrimaryWorkArea()
    {
        Rect workArea = SystemParameters.WorkArea;
        double availableWidth = Math.Max(1, workArea.Width - ScreenMargin * 2);
        double logicalWidth = Math.Min(NotificationWidth + ShadowMargin * 2, availableWidth);
        if (Math.Abs(Width - logicalWidth) > 0.5)
        {
            Width = logicalWidth;
        }

        Left = workArea.Left + (workArea.Width - ActualWidth) / 2;
        Top = Math.Max(
            workArea.Top,
            workArea.Bottom - ActualHeight - (VisibleBottomOffset - ShadowMargin));
    }

    private void StartLifetimeTimer()
    {
        if (_lifetimeTimer.IsEnabled)
        {
            return;
        }

        _lastLifetimeTick = Stopwatch.GetTimestamp();
        _lifetimeTimer.Start();
    }

    private void OnLifetimeTimerTick(object? sender, EventArgs e)
    {
        long now = Stopwatch.GetTimestamp();
        TimeSpan elapsed = Stopwatch.GetElapsedTime(_lastLifetimeTick, now);
        _lastLifetimeTick = now;

        // Runs backward because Remove deletes from _cards during the loop.
        for (int index = _cards.Count - 1; index >= 0; index--)
        {
            NotificationItem card = _cards[index];
            // A hovered card loses no time: with 3 s left and 2 s of hover, it still has 3 s when
            // the pointer leaves.
            bool pauseLifetime = GetContainer(card)?.IsMouseOver == true;
            if (pauseLifetime)
            {
                continue;
            }

            card.Remaining -= elapsed;
            if (card.Remaining <= TimeSpan.Zero)
            {
                Remove(card, animate: true);
            }
        }
    }

    /// <summary>
    /// Exceptions from the callback or clipboard are swallowed, and the card is always removed
    /// afterwards.
    /// </summary>
    private void NotificationCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element
            || element.DataContext is not NotificationItem card)
        {
            return;
        }

        e.Handled = true;
        try
        {
            if (card.Callback is not null)
            {
                card.Callback();
            }
            else
            {
                ClipboardHelper.SetText(card.Message);
            }
        }
        catch (Exception)
        {
            // A failed click action should not prevent the notification from closing.
        }
        finally
        {
            Remove(card, animate: true);
        }
    }

    private void NotificationCloseButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is FrameworkElement element
            && element.DataContext is NotificationItem card)
        {
            Remove(card, animate: true);
        }
    }

    /// <summary>
    /// Stores the handle that RepositionInWorkArea needs and sets window styles through
    /// WindowHelper.
    /// </summary>
    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        _handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        WindowHelper.SetNoActivate(_handle, true);
        WindowHelper.SetToolWindow(_handle, true);
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        Reposition();
    }

    /// <summary>
    /// Deferred to Loaded priority so layout at the new DPI has run before height and position are
    /// measured.
    /// </summary>
    private void Window_DpiChanged(object sender, DpiChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(
            new Action(() =>
            {
                TrimToAvailableHeight();
                Reposition();
            }),
            DispatcherPriority.Loaded);
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // Set first so pending fade completions and Reposition calls return at once.
        _isClosed = true;
        _lifetimeTimer.Stop();
        _lifetimeTimer.Tick -= OnLifetimeTimerTick;
        _cards.Clear();
        NotificationItems.Items.Clear();
    }

    /// <summary>
    /// Picks a monitor from the foreground window, then from the cursor, then the one nearest point
    /// (0,0); returns its work area, or null if the monitor info call fails.
    /// </summary>
    private static RECT? ResolveTargetWorkArea()
    {
        IntPtr monitor = IntPtr.Zero;
        IntPtr foreground = NativeMethods.GetForegroundWindow();
        if (foreground != IntPtr.Zero)
        {
            monitor = NativeMethods.MonitorFromWindow(
                foreground,
                MonitorDefaultToNearest);
        }

        if (monitor == IntPtr.Zero
            && NativeMethods.GetCursorPos(out POINT cursor))
        {
            monitor = NativeMethods.MonitorFromPoint(
                cursor,
                MonitorDefaultToNearest);
        }

        if (monitor == IntPtr.Zero)
        {
            monitor = NativeMethods.MonitorFromPoint(
                default,
                MonitorDefaultToNearest);
        }

        MONITORINFO info = MONITORINFO.Create();
        if (monitor == IntPtr.Zero
            || !NativeMethods.GetMonitorInfo(monitor, ref info))
        {
            return null;
        }

        return info.rcWork;
    }

    /// <summary>
    /// Keeps at most six lines of the trimmed text and 180 text elements, adding "…" if anything
    /// was cut; an eight-line message shows six lines, then "…".
    /// </summary>
    private static string CreateDisplayMessage(string message)
    {
        string trimmedMessage = message.Trim();
        StringBuilder display = new();
        bool hasOverflowingLine;
        using (StringReader reader = new(trimmedMessage))
        {
            for (int index = 0; index < MaximumDisplayLineCount; index++)
            {
                string? line = reader.ReadLine();
                if (line is null)
                {
                    break;
                }

                if (display.Length > 0)
                {
                    display.Append('\n');
                }

                display.Append(line);
            }

            // Any character left after the last line read means lines were dropped.
            hasOverflowingLine = reader.Peek() >= 0;
        }

        string result = display.ToString();
        int[] graphemes = StringInfo.ParseCombiningCharacters(result);
        if (graphemes.Length > MaximumDisplayTextElementCount)
        {
            // The array holds each element's start index, so the slice ends where the 181st
            // element begins and keeps exactly 180.
            result = result[..graphemes[MaximumDisplayTextElementCount]];
            hasOverflowingLine = true;
        }

        // Trailing whitespace from the cut is removed before the ellipsis is added.
        result = result.TrimEnd();
        return hasOverflowingLine ? result + "…" : result;
    }
}
