/*
 * Checks that ClipboardPetWindowStateStore reads pet-window.json from the folder an environment
 * variable names, and checks ClipboardPetHost's full-screen test. The constructor points that
 * variable at a temporary folder and Dispose restores the previous value, so the store reads only
 * this test's files.
 */
using System.IO;
using ValroTra.Clipboard.Pet;
using ValroTra.Utilities.Win32;

namespace ValroTra.Tests.Pet;

public sealed class PetWindowStateTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("codex").FullName;
    private readonly string? _previousHome = Environment.GetEnvironmentVariable("CODEX_HOME");

    public PetWindowStateTests() => Environment.SetEnvironmentVariable("CODEX_HOME", _home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("CODEX_HOME", _previousHome);
        Directory.Delete(_home, recursive: true);
    }

    [Fact]
    public void StateFile_BesideThePetsFolder_IsReadBack()
    {
        // No file yet: the defaults.
        Assert.Null(ClipboardPetWindowStateStore.LoadLastPetId());
        // Load falls back to scale 0.7.
        Assert.Equal(0.7, ClipboardPetWindowStateStore.Load("fox").Scale);

        // The shared entry holds scale and position; cat has its own entry with a negative scale.
        File.WriteAllText(Path.Combine(_home, "pet-window.json"),
            "{\"lastPetId\":\" fox \",\"pets\":{\"__SHARED__\":{\"scale\":1.5,\"position\":\"10,20,30,40\"}," +
            "\"cat\":{\"scale\":-1}}}");

        // The stored id is trimmed.
        Assert.Equal("fox", ClipboardPetWindowStateStore.LoadLastPetId());
        var state = ClipboardPetWindowStateStore.Load("cat");
        // cat's own -1 does not win: Load returns the shared entry's 1.5 and position.
        Assert.Equal(1.5, state.Scale);
        Assert.Equal("10,20,30,40", state.Position);

        File.WriteAllText(Path.Combine(_home, "pet-window.json"), "{broken");
        // Malformed JSON surfaces as InvalidDataException, not as a null id.
        Assert.Throws<InvalidDataException>(() => ClipboardPetWindowStateStore.LoadLastPetId());
    }

    [Fact]
    public void FullScreenBounds_AllowOnePixel()
    {
        var monitor = new RECT { Left = 0, Top = 0, Right = 1920, Bottom = 1080 };

        // A window within one pixel of each monitor edge counts as full screen.
        Assert.True(ClipboardPetHost.IsFullScreenBounds(new RECT { Left = 1, Top = 1, Right = 1919, Bottom = 1079 }, monitor));
        // 40 pixels short at the bottom does not.
        Assert.False(ClipboardPetHost.IsFullScreenBounds(new RECT { Left = 0, Top = 0, Right = 1920, Bottom = 1040 }, monitor));
        // The default empty rectangle does not count.
        Assert.False(ClipboardPetHost.IsFullScreenBounds(default, monitor));
    }
}
