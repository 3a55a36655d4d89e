/*
 * Contracts for keyed state with image paths, and for recovery that backs up state, reads
 * recovered JSON and cleans up leftovers.
 */
namespace ValroTra.Clipboard.Storage;

public interface IClipboardStateStore
{
    string ImageDirectory { get; }

    string CreateImagePath();
    string ReadState(string key, string defaultValue = "");
    void WriteState(string key, string value);
}

internal interface IClipboardRecoveryStore
{
    string BackupStateFile(string key);
    void CleanupRecoveryFiles();
    IEnumerable<string> ReadRecoveryStateJson();
}
