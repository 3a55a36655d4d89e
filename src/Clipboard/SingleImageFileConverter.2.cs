/*
 * WPF binding helpers for clipboard item views: a one-way converter that reports whether a file
 * list holds exactly one image path, and an attached bool property that defaults to true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using ValroTra.Utilities.Extensions;

namespace ValroTra.Clipboard
{
    internal sealed class SingleImageFileConverter : IValueConverter
    {
        /// <summary>
        /// Returns false for anything but a one-element string array, including null and lists with
        /// several files.
        /// </summary>
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            return value is string[] { Length: 1 } paths && paths[0].IsImagePath();
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            // One-way only: values written back from the target are ignored.
            return Binding.DoNothing;
        }
    }

    internal static class ClipboardItemPresentation
    {
        public static readonly DependencyProperty IsHistoryViewProperty =
            DependencyProperty.RegisterAttached(
                "IsHistoryView",
                typeof(bool),
                typeof(ClipboardItemPresentation),
                new PropertyMetadata(true));

        public static bool GetIsHistoryView(DependencyObject target) =>
            (bool)target.GetValue(IsHistoryViewProperty);

        public static void SetIsHistoryView(DependencyObject target, bool value) =>
            target.SetValue(IsHistoryViewProperty, value);
    }
}
