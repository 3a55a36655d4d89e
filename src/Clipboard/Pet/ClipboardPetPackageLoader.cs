/*
 * Finds and validates pet packages under a pets root. A package is any direct subdirectory holding
 * pet.json, taken in case-insensitive name order. Load parses the manifest, checks the id against
 * the folder name and resolves and test-loads the sprite sheet. TryLoad turns the expected
 * per-package failures into false, so LoadInstalledPet, HasInstalledPet and LoadInstalledPets skip
 * broken packages and keep scanning.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using ValroTra.Utilities;

namespace ValroTra.Clipboard.Pet;

/// <summary>
/// Result of a successful Load; SpritesheetPath is a full path inside the package folder.
/// </summary>
internal sealed class ClipboardPetPackage(string id, string displayName, string spritesheetPath)
{
    internal string Id { get; } = id;

    internal string SpritesheetPath { get; } = spritesheetPath;

    internal string DisplayName { get; } = displayName;
}

internal static class ClipboardPetPackageLoader
{
    /// <summary>
    /// Lenient parsing that accepts trailing commas, comments and any casing of property names.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>
    /// Uses an environment variable as the home folder, else a hidden folder in the user profile,
    /// then its "pets" subfolder. GetFullPath resolves a relative variable value against the
    /// current directory.
    /// </summary>
    internal static string DefaultPetsDirectory
    {
        get
        {
            var codexHome = Environment.GetEnvironmentVariable("CODEX_HOME");
            if (string.IsNullOrWhiteSpace(codexHome))
            {
                codexHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
            }

            return Path.Combine(Path.GetFullPath(codexHome), "pets");
        }
    }

    /// <summary>
    /// Tries the package whose folder name matches petId case-insensitively first (petId "Cat"
    /// matches folder "cat"), then the others in sorted order. Throws DirectoryNotFoundException
    /// when no folder has pet.json and InvalidDataException when none loads.
    /// </summary>
    internal static ClipboardPetPackage LoadInstalledPet(string? petId = null, string? petsDirectory = null)
    {
        var root = ResolvePetsDirectory(petsDirectory);
        var directories = FindPackageDirectories(root);
        if (directories.Length == 0)
        {
            throw new DirectoryNotFoundException("没有在宠物目录中找到 pet.json：" + root);
        }

        var selectedDirectory = string.IsNullOrWhiteSpace(petId)
            ? null
            : directories.FirstOrDefault(candidate => string.Equals(
                Path.GetFileName(candidate),
                petId,
                StringComparison.OrdinalIgnoreCase));
        if (selectedDirectory is not null && TryLoad(selectedDirectory, out var selectedPackage))
        {
            return selectedPackage!;
        }

        foreach (var directory in directories)
        {
            // Skips the preferred folder, which already failed above, so it is not loaded twice.
            if (string.Equals(directory, selectedDirectory, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (TryLoad(directory, out var package))
            {
                return package!;
            }
        }

        throw new InvalidDataException("宠物目录中没有可用的宠物包：" + root);
    }

    /// <summary>
    /// Catches only enumeration errors here; TryLoad already absorbs per-package failures.
    /// </summary>
    internal static bool HasInstalledPet(string? petsDirectory = null)
    {
        try
        {
            foreach (var directory in FindPackageDirectories(ResolvePetsDirectory(petsDirectory)))
            {
                if (TryLoad(directory, out _))
                {
                    return true;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Unlike HasInstalledPet, enumeration errors propagate here; a missing root yields an empty
    /// list.
    /// </summary>
    internal static IReadOnlyList<ClipboardPetPackage> LoadInstalledPets(string? petsDirectory = null)
    {
        var root = ResolvePetsDirectory(petsDirectory);

        var packages = new List<ClipboardPetPackage>();
        foreach (var directory in FindPackageDirectories(root))
        {
            if (TryLoad(directory, out var package))
            {
                packages.Add(package!);
            }
        }

        return packages;
    }

    internal static ClipboardPetPackage Load(string packageDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageDirectory);
        var root = Path.GetFullPath(packageDirectory);
        var manifestPath = Path.Combine(root, "pet.json");
        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException("宠物包缺少 pet.json。", manifestPath);
        }

        ClipboardPetManifest manifest;
        try
        {
            // A manifest holding JSON null becomes InvalidDataException, and JsonException is
            // wrapped too, so TryLoad's filter catches both.
            manifest = JsonSerializer.Deserialize<ClipboardPetManifest>(
                FileSystemHelper.ReadAllText(manifestPath),
                SerializerOptions) ?? throw new InvalidDataException("pet.json 内容为空。");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("pet.json 不是有效的 JSON。", exception);
        }

        var directoryId = new DirectoryInfo(root).Name;
        // A blank id defaults to the folder name; otherwise the trimmed id must equal it
        // case-insensitively, so " Cat " in folder "cat" passes.
        manifest.Id = Normalize(manifest.Id, directoryId);
        if (!string.Equals(manifest.Id, directoryId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("pet.json 的 id 必须与宠物包目录名一致：" + directoryId);
        }

        manifest.DisplayName = Normalize(manifest.DisplayName, manifest.Id);
        if (string.IsNullOrWhiteSpace(manifest.SpritesheetPath))
        {
            throw new InvalidDataException("pet.json 缺少 spritesheetPath。");
        }

        var spritesheetPath = ResolvePackageFile(root, manifest.SpritesheetPath.Trim());
        if (!File.Exists(spritesheetPath))
        {
            throw new FileNotFoundException("宠物精灵图不存在。", spritesheetPath);
        }

        // Loaded only to validate the image; the result is discarded and any failure propagates
        // from Load.
        ClipboardPetSpriteSheet.Load(spritesheetPath);
        return new ClipboardPetPackage(manifest.Id, manifest.DisplayName, spritesheetPath);
    }

    private static string ResolvePackageFile(string packageDirectory, string relativePath)
    {
        if (Path.IsPathRooted(relativePath))
        {
            throw new InvalidDataException("spritesheetPath 必须是宠物包内的相对路径。");
        }

        var candidate = Path.GetFullPath(Path.Combine(packageDirectory, relativePath));
        var relative = Path.GetRelativePath(packageDirectory, candidate);
        // "img/a.png" stays inside, but "../a.png" gives ".." and is rejected. A rooted result
        // means the path lands on another root, such as another drive.
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            throw new InvalidDataException("spritesheetPath 不能指向宠物包目录之外。");
        }

        return candidate;
    }

    private static string Normalize(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    private static string ResolvePetsDirectory(string? petsDirectory)
    {
        return Path.GetFullPath(string.IsNullOrWhiteSpace(petsDirectory)
            ? DefaultPetsDirectory
            : petsDirectory);
    }

    private static string[] FindPackageDirectories(string root)
    {
        // Only direct subdirectories are checked; the sort makes fallback order stable.
        return !Directory.Exists(root)
            ? []
            : Directory.EnumerateDirectories(root)
                .Where(directory => File.Exists(Path.Combine(directory, "pet.json")))
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
    }

    private static bool TryLoad(string directory, out ClipboardPetPackage? package)
    {
        try
        {
            package = Load(directory);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or DecoderFallbackException)
        {
            // 扫描目录时跳过单个无法读取或格式不合法的宠物包。
            package = null;
            return false;
        }
    }
}
