/*
 * Checks ClipboardPetPackageLoader on package folders, each with a pet.json manifest, written
 * under a temporary pets root, plus ClipboardPetSpriteSheet's size limit and content hash. Each
 * test gets a fresh root, which Dispose deletes with everything in it.
 */
using System.IO;
using System.Security.Cryptography;
using ValroTra.Clipboard.Pet;

namespace ValroTra.Tests.Pet;

public sealed class PetPackageTests : IDisposable
{
    private readonly string _pets = Directory.CreateTempSubdirectory("pets").FullName;

    public void Dispose() => Directory.Delete(_pets, recursive: true);

    /// <summary>
    /// Creates the package folder under the root, writes its manifest and returns the folder's full
    /// path.
    /// </summary>
    private string WritePackage(string folder, string manifest)
    {
        var package = Directory.CreateDirectory(Path.Combine(_pets, folder)).FullName;
        File.WriteAllText(Path.Combine(package, "pet.json"), manifest);
        return package;
    }

    /// <summary>
    /// Rows: an id not matching the folder name, a missing sheet path, a sheet path leaving the
    /// package, and a trailing comma. The last column is a piece of the expected message, or null
    /// when a FileNotFoundException is expected instead.
    /// </summary>
    [Theory]
    [InlineData("{\"id\":\"wolf\",\"spritesheetPath\":\"sheet.png\"}", "id")]
    [InlineData("{\"id\":\"fox\"}", "spritesheetPath")]
    [InlineData("{\"spritesheetPath\":\"../outside.png\"}", "之外")]
    [InlineData("{\"spritesheetPath\":\"sheet.png\",}", null)]
    public void Load_AppliesManifestRules(string manifest, string? messagePart)
    {
        var package = WritePackage("fox", manifest);
        // The outside file exists, so the escaping row fails on the path rule, not on a missing
        // file.
        File.WriteAllBytes(Path.Combine(_pets, "outside.png"), [1]);

        var error = Record.Exception(() => ClipboardPetPackageLoader.Load(package));

        // A trailing comma is allowed; the manifest then only fails on its missing sheet file.
        if (messagePart is null)
        {
            Assert.IsType<FileNotFoundException>(error);
            return;
        }
        var invalid = Assert.IsType<InvalidDataException>(error);
        Assert.Contains(messagePart, invalid.Message);
    }

    [Fact]
    public void InstalledPets_SkipBrokenPackages()
    {
        // Neither package loads: one is not JSON, the other names an id unlike its folder.
        WritePackage("broken", "not json");
        WritePackage("wrong", "{\"id\":\"other\",\"spritesheetPath\":\"s.png\"}");

        // Listing installed pets skips broken packages instead of throwing.
        Assert.False(ClipboardPetPackageLoader.HasInstalledPet(_pets));
        Assert.Empty(ClipboardPetPackageLoader.LoadInstalledPets(_pets));
        // Loading a broken package by name does throw.
        Assert.Throws<InvalidDataException>(() => ClipboardPetPackageLoader.LoadInstalledPet("broken", _pets));
        // A null id under a root that does not exist fails on the directory.
        Assert.Throws<DirectoryNotFoundException>(
            () => ClipboardPetPackageLoader.LoadInstalledPet(null, Path.Combine(_pets, "none")));
    }

    /// <summary>
    /// 1024x1152 passes while the smaller 1001x1152 fails, so size alone does not decide.
    /// </summary>
    [Theory]
    [InlineData(1024, 1152, true)]
    [InlineData(4096, 4104, false)]
    [InlineData(1001, 1152, false)]
    public void ValidateDimensions_KeepsTheSheetWithinLimits(int width, int height, bool valid)
    {
        var error = Record.Exception(() => ClipboardPetSpriteSheet.ValidateDimensions(width, height));

        Assert.Equal(valid, error is null);
        if (!valid) Assert.IsType<InvalidDataException>(error);
    }

    [Fact]
    public void ReadContentHash_IsTheSheetFilesSha256()
    {
        var path = Path.Combine(_pets, "sheet.png");
        File.WriteAllBytes(path, [1, 2, 3]);

        // The hash is the upper-case hex SHA-256 of the file's bytes.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3 })),
            ClipboardPetSpriteSheet.ReadContentHash(path));
    }
}
