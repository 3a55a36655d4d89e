/*
 * Finds, validates and loads pet packages from the pets folder. Every subfolder holding a pet.json
 * is a candidate. Load reads the manifest, requires the id to match the folder name, keeps the
 * sprite-sheet path inside the package and loads the sheet eagerly. TryLoad turns the expected
 * failure kinds into false, so LoadInstalledPets, HasInstalledPet and LoadInstalledPet skip broken
 * packages. A package caches its sprite sheet and reloads it when the file's content hash changes.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValroTra.Utilities;
using MediaImaging = System.Windows.Media.Imaging;

namespace ValroTra.Clipboard.Pet;

/// <summary>
/// An absent property stays an empty string; Load replaces an empty id or display name with its
/// fallback and rejects an empty sprite-sheet path.
/// </summary>
internal sealed class ClipboardPetManifest
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("spritesheetPath")]
    public string SpritesheetPath { get; set; } = string.Empty;
}

internal sealed class ClipboardPetPackage
{
    /// <summary>
    /// The lock stops concurrent callers from checking and replacing the cached sheet at the same
    /// time.
    /// </summary>
    private readonly object _spriteSyncRoot = new();
    private ClipboardPetSpriteSheet? _spriteSheet;

    public ClipboardPetPackage(
        string id,
        string displayName,
        string spritesheetPath,
        ClipboardPetSpriteSheet? spriteSheet = null)
    {
        _spriteSheet = spriteSheet;
        Id = id;
        SpritesheetPath = spritesheetPath;
        DisplayName = displayName;
    }

    internal string Id { get; }

    internal string SpritesheetPath { get; }

    internal string DisplayName { get; }

    internal ClipboardPetSpriteSheet GetSpriteSheet()
    {
        lock (_spriteSyncRoot)
        {
            // The file's hash is read again on every call, so a sheet changed on disk is reloaded
            // on the next call. A read failure propagates to the caller.
            if (_spriteSheet is not null
                && _spriteSheet.ContentHash == ClipboardPetSpriteSheet.ReadContentHash(SpritesheetPath))
            {
                return _spriteSheet;
            }

            _spriteSheet = ClipboardPetSpriteSheet.Load(SpritesheetPath);
            return _spriteSheet;
        }
    }
}

internal static class ClipboardPetPackageLoader
{
    /// <summary>
    /// Manifests may have trailing commas, comments and property names in any case.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    internal static string DefaultPetsDirectory
    {
        get
        {
            // An environment variable can override the base folder; otherwise the base is a folder
            // under the user profile, and pets live in its "pets" subfolder.
            string? codexHome = Environment.GetEnvironmentVariable("CODEX_HOME");
            if (string.IsNullOrWhiteSpace(codexHome))
            {
                codexHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
            }

            return Path.Combine(Path.GetFullPath(codexHome), "pets");
        }
    }

    internal static ClipboardPetPackage LoadInstalledPet(string? petId = null, string? petsDirectory = null)
    {
        string root = ResolvePetsDirectory(petsDirectory);
        string[] packages = FindPackageDirectories(root);
        if (packages.Length == 0)
        {
            throw new DirectoryNotFoundException("没有在宠物目录中找到 pet.json：" + root);
        }

        // The requested id is matched against folder names ignoring case, so "Cat" finds the
        // folder "cat"; with no id, no folder is preferred.
        string? requested = string.IsNullOrWhiteSpace(petId)
            ? null
            : packages.FirstOrDefault(candidate => string.Equals(
                Path.GetFileName(candidate), petId, StringComparison.OrdinalIgnoreCase));
        if (requested is not null && TryLoad(requested, out ClipboardPetPackage? requestedPackage))
        {
            return requestedPackage!;
        }

        // Falls back to the first package that loads in name order, skipping the requested folder
        // because it has already failed.
        foreach (string candidate in packages)
        {
            if (!string.Equals(candidate, requested, StringComparison.OrdinalIgnoreCase)
                && TryLoad(candidate, out ClipboardPetPackage? package))
            {
                return package!;
            }
        }

        throw new InvalidDataException("宠物目录中没有可用的宠物包：" + root);
    }

    internal static bool HasInstalledPet(string? petsDirectory = null)
    {
        try
        {
            foreach (string candidate in FindPackageDirectories(ResolvePetsDirectory(petsDirectory)))
            {
                if (TryLoad(candidate, out _))
                {
                    return true;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return false;
    }

    /// <summary>
    /// A missing pets folder gives an empty list, and broken packages are left out.
    /// </summary>
    internal static IReadOnlyList<ClipboardPetPackage> LoadInstalledPets(string? petsDirectory = null)
    {
        string root = ResolvePetsDirectory(petsDirectory);
        List<ClipboardPetPackage> packages = [];
        foreach (string candidate in FindPackageDirectories(root))
        {
            if (TryLoad(candidate, out ClipboardPetPackage? package))
            {
                packages.Add(package!);
            }
        }

        return packages;
    }

    internal static ClipboardPetPackage Load(string packageDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageDirectory);
        string packagePath = Path.GetFullPath(packageDirectory);
        string manifestPath = Path.Combine(packagePath, "pet.json");
        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException("宠物包缺少 pet.json。", manifestPath);
        }

        ClipboardPetManifest manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<ClipboardPetManifest>(
                FileSystemHelper.ReadAllText(manifestPath),
                SerializerOptions)
                ?? throw new InvalidDataException("pet.json 内容为空。");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("pet.json 不是有效的 JSON。", ex);
        }

        // A manifest without an id takes the folder name. A given id must equal that name apart
        // from case: folder "fox" with id "Fox" passes, while id "wolf" throws.
        string folderId = new DirectoryInfo(packagePath).Name;
        manifest.Id = Normalize(manifest.Id, folderId);
        if (!string.Equals(manifest.Id, folderId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("pet.json 的 id 必须与宠物包目录名一致：" + folderId);
        }

        // The display name falls back to the normalized id.
        manifest.DisplayName = Normalize(manifest.DisplayName, manifest.Id);
        if (string.IsNullOrWhiteSpace(manifest.SpritesheetPath))
        {
            throw new InvalidDataException("pet.json 缺少 spritesheetPath。");
        }

        string spritesheetPath = ResolvePackageFile(packagePath, manifest.SpritesheetPath.Trim());
        if (!File.Exists(spritesheetPath))
        {
            throw new FileNotFoundException("宠物精灵图不存在。", spritesheetPath);
        }

        // Loading now means a bad image makes the whole package fail, which TryLoad then skips.
        ClipboardPetSpriteSheet spriteSheet = ClipboardPetSpriteSheet.Load(spritesheetPath);
        return new ClipboardPetPackage(manifest.Id, manifest.DisplayName, spritesheetPath, spriteSheet);
    }

    private static string ResolvePackageFile(string packageDirectory, string relativePath)
    {
        if (Path.IsPathRooted(relativePath))
        {
            throw new InvalidDataException("spritesheetPath 必须是宠物包内的相对路径。");
        }

        // A path such as "../x.png" resolves outside the package, so its relative form starts with
        // ".." plus a separator and is rejected. A relative form that is still rooted, as on
        // another drive, is rejected too.
        string fullPath = Path.GetFullPath(Path.Combine(packageDirectory, relativePath));
        string relative = Path.GetRelativePath(packageDirectory, fullPath);
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || Path.IsPathRooted(relative))
        {
            throw new InvalidDataException("spritesheetPath 不能指向宠物包目录之外。");
        }

        return fullPath;
    }

    private static string Normalize(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    private static string ResolvePetsDirectory(string? petsDirectory) =>
        Path.GetFullPath(string.IsNullOrWhiteSpace(petsDirectory) ? DefaultPetsDirectory : petsDirectory);

    private static string[] FindPackageDirectories(string root)
    {
        if (!Directory.Exists(root))
        {
            return [];
        }

        // Sorting by folder name, ignoring case, makes the fallback choice in LoadInstalledPet the
        // same each time.
        return Directory.EnumerateDirectories(root)
            .Where(directory => File.Exists(Path.Combine(directory, "pet.json")))
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Other exception types, for example from the image decoder, are not caught here and reach the
    /// caller.
    /// </summary>
    private static bool TryLoad(string directory, out ClipboardPetPackage? package)
    {
        try
        {
            package = Load(directory);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or DecoderFallbackException)
        {
            package = null;
            return false;
        }
    }
}
