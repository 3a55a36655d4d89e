/*
 * Defines the keys and combinable flags that name the persisted clipboard state sections. It also
 * declares interfaces for reading and writing keyed state strings, creating image file paths,
 * cleaning up recovery files, reading recovered state and backing up state files.
 */
using Newtonsoft.Json;
using ValroTra.Utilities;
using System.Security.Cryptography;

namespace ValroTra.Clipboard.Storage;

internal static class ClipboardStateKeys
{
  public const string Config = "config";
  public const string Clipboard = "clipboard";
  public const string Common = "common";
}

/// <summary>
/// Sections combine as bits; for example, Config | Common equals 5.
/// </summary>
[Flags]
internal enum ClipboardStateSections
{
  None = 0,
  Config = 1 << 0,
  Clipboard = 1 << 1,
  Common = 1 << 2,
}

public interface IClipboardStateStore
{
  string ImageDirectory { get; }
  string ReadState(string key, string defaultValue = "");
  void WriteState(string key, string value);
  string CreateImagePath();
}

internal interface IClipboardRecoveryStore
{
  void CleanupRecoveryFiles();
  IEnumerable<string> ReadRecoveryStateJson();
  string BackupStateFile(string key);
}
