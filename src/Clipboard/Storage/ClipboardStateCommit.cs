/*
 * Immutable record pairing a committed version with its pending completion task.
 */
using System.Threading.Tasks;

namespace ValroTra.Clipboard.Storage;

/// <summary>
/// Record equality compares the Task by reference, not by outcome.
/// </summary>
internal sealed record ClipboardStateCommit(long Version, Task Completion);
