/*
 * Starts documents, folders and addresses through the shell, as a double click in Explorer would.
 */
using System.Diagnostics;
using ValroTra.Utilities.Extensions;

namespace ValroTra.Utilities;

public static class ProcessHelper
{
    /// <summary>Opens a path or address with its registered program; null when the shell handed it to a running process.</summary>
    public static Process? StartWithShell(string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        return Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }

    /// <inheritdoc cref="PathExtensions.TryNormalizeExistingPath"/>
    public static bool TryNormalizeExistingPath(string? text, out string path) => text.TryNormalizeExistingPath(out path);
}
