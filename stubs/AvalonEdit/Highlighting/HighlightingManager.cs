// Stand-in for AvalonEdit's highlighting registry: the built-in definitions by name and by file
// extension. The stand-in keeps the definitions as names; it draws no syntax colours.
namespace ICSharpCode.AvalonEdit.Highlighting;

/// <summary>
/// A syntax highlighting, known by its name.
/// </summary>
public interface IHighlightingDefinition
{
    string Name { get; }
}

public sealed class HighlightingManager
{
    private readonly Dictionary<string, IHighlightingDefinition> _byName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IHighlightingDefinition> _byExtension = new(StringComparer.OrdinalIgnoreCase);

    private HighlightingManager()
    {
        Register("XML", ".xml", ".xaml", ".xsd", ".xsl", ".xslt", ".resx", ".svg", ".manifest");
        Register("HTML", ".htm", ".html");
        Register("C#", ".cs");
        Register("JavaScript", ".js", ".mjs");
        Register("JSON", ".json");
        Register("CSS", ".css");
        Register("Java", ".java");
        Register("C++", ".c", ".h", ".cc", ".cpp", ".hpp");
        Register("Python", ".py");
        Register("PowerShell", ".ps1", ".psm1", ".psd1");
        Register("TSQL", ".sql");
        Register("MarkDown", ".md", ".markdown");
    }

    public static HighlightingManager Instance { get; } = new();

    public IHighlightingDefinition? GetDefinition(string name) => _byName.GetValueOrDefault(name);

    /// <summary>
    /// The extension includes its dot, e.g. ".json"; case is ignored.
    /// </summary>
    public IHighlightingDefinition? GetDefinitionByExtension(string extension) => _byExtension.GetValueOrDefault(extension);

    private void Register(string name, params string[] extensions)
    {
        var definition = new HighlightingDefinition(name);
        _byName[name] = definition;
        foreach (var extension in extensions)
        {
            _byExtension[extension] = definition;
        }
    }

    private sealed record HighlightingDefinition(string Name) : IHighlightingDefinition;
}
