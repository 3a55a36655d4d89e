/*
 * Tells a WPF binding whether a value is an array holding exactly one path that IsImagePath
 * accepts. Any other value, including several paths, gives false.
 */
using System.Globalization;
using System.Windows.Data;

using ValroTra.Utilities.Extensions;

namespace ValroTra.Clipboard;

/// <summary>
/// 只有一个文件且被认为是图片时才返回 True
/// </summary>
internal sealed class SingleImageFileConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string[] values && values.Length == 1 && values[0].IsImagePath())
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Binding.DoNothing leaves the source value unchanged when the target is edited.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
