/*
 * Chooses whether imported text is split per line, per paragraph, or kept as one entry.
 */
namespace ValroTra.Applications.Search;

public enum SearchTextImportMode
{
    Lines,
    Paragraphs,
    Single,
}
