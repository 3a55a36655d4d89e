/*
 * Holds the pet's user settings and repairs them after loading or copying. Clone makes an
 * independent copy with each hide rule cloned, then normalizes it. Normalize clamps the recent
 * item count, drops null, empty and duplicate hide rules, and returns true when it altered
 * anything. ShouldHide tests the foreground window against the rules that remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValroTra.Utilities.Win32;

namespace ValroTra.Clipboard.Pet;

internal sealed class ClipboardPetSettings
{
    public bool ShowRecentItemsOnHover { get; set; } = true;

    public int RecentItemCount { get; set; } = 10;

    public bool HideWhenForegroundIsFullScreen { get; set; } = true;

    public List<ClipboardPetHideRule> HiddenApplications { get; set; } = new();

    internal ClipboardPetSettings Clone()
    {
        var clone = new ClipboardPetSettings
        {
            ShowRecentItemsOnHover = ShowRecentItemsOnHover,
            RecentItemCount = RecentItemCount,
            HideWhenForegroundIsFullScreen = HideWhenForegroundIsFullScreen,
            HiddenApplications = HiddenApplications?
                .Select(rule => rule?.Clone())
                .ToList()
        };

        // Normalizing here means a copy never carries an out-of-range count or duplicate rules,
        // even when the source was never normalized. Because the rules were cloned first, this
        // leaves the original untouched.
        clone.Normalize();
        return clone;
    }

    internal bool Normalize()
    {
        var hasUnsavedChanges = false;
        // The count is kept within 1 to 10, so 0 becomes 1 and 25 becomes 10.
        var normalizedRecentItemCount = Math.Clamp(
            RecentItemCount,
            1,
            10);
        if (RecentItemCount != normalizedRecentItemCount)
        {
            RecentItemCount = normalizedRecentItemCount;
            hasUnsavedChanges = true;
        }

        var normalizedRules = new List<ClipboardPetHideRule>();
        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null list, such as one left by deserialization, is read as empty; the check further
        // down then replaces it with a new list.
        foreach (var rule in HiddenApplications ?? new List<ClipboardPetHideRule>())
        {
            if (rule == null)
            {
                hasUnsavedChanges = true;
                continue;
            }

            // The fields are recorded because rule.Normalize changes them in place. Trimming or a
            // filled-in name must still count as a change.
            var originalProcessName = rule.ProcessName;
            var originalExeName = rule.ExeName;
            var originalExePath = rule.ExePath;
            var originalCapturedTitle = rule.CapturedTitle;
            // Rules with no path, exe name or process name left after trimming are dropped.
            if (!rule.Normalize())
            {
                hasUnsavedChanges = true;
                continue;
            }

            hasUnsavedChanges |=
                !string.Equals(originalProcessName, rule.ProcessName, StringComparison.Ordinal) ||
                !string.Equals(originalExeName, rule.ExeName, StringComparison.Ordinal) ||
                !string.Equals(originalExePath, rule.ExePath, StringComparison.Ordinal) ||
                !string.Equals(originalCapturedTitle, rule.CapturedTitle, StringComparison.Ordinal);
            // Identities are compared case-insensitively and the first rule wins. For example, a
            // later rule with "path:c:\a.exe" is dropped after "path:C:\A.exe".
            if (!identities.Add(rule.Identity))
            {
                hasUnsavedChanges = true;
                continue;
            }

            normalizedRules.Add(rule);
        }

        // The rule class does not override Equals, so SequenceEqual compares instances. Since the
        // new list reuses the same objects, the list is replaced only when rules were dropped or
        // it was null.
        if (HiddenApplications == null ||
            HiddenApplications.Count != normalizedRules.Count ||
            !HiddenApplications.SequenceEqual(normalizedRules))
        {
            HiddenApplications = normalizedRules;
            hasUnsavedChanges = true;
        }

        return hasUnsavedChanges;
    }

    /// <summary>
    /// A null or empty window never hides the pet; one matching rule is enough.
    /// </summary>
    internal bool ShouldHide(ForegroundWindowInfo window)
    {
        return window != null &&
            !window.IsEmpty &&
            HiddenApplications.Any(rule => rule.Matches(window));
    }
}
