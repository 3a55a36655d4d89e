/*
 * Fields a clipboard query can test and the comparisons it can apply, from substring and regex
 * matching to equality and ordering, with the parsed query, its clauses and the group context
 * that group clauses read.
 */
using System.Text.RegularExpressions;

namespace ValroTra.Clipboard;

public enum ClipboardQueryField
{
    Search,
    Type,
    Process,
    Source,
    Group,
    Title,
    Text,
    Length,
    Captured
}

public enum ClipboardQueryOperator
{
    Contains,
    Regex,
    Equal,
    NotEqual,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual
}

/// <summary>
/// One parsed condition. FieldName is the canonical field name, null for free search text;
/// CompiledRegex is set for Regex clauses.
/// </summary>
public sealed record ClipboardQueryClause(
    ClipboardQueryField Field,
    string? FieldName,
    string Value,
    bool Negated,
    bool Quoted,
    ClipboardQueryOperator Operator,
    Regex? CompiledRegex);

/// <summary>
/// Workspace metadata that <c>group:</c> clauses test.
/// </summary>
public sealed record ClipboardQueryContext(string? GroupId = null, string? GroupTitle = null);

/// <summary>
/// A parsed query: its clauses, all of which must hold, and the messages of the tokens that were
/// rejected.
/// </summary>
public sealed class ClipboardQuery
{
    public ClipboardQuery(string source, IReadOnlyList<ClipboardQueryClause> clauses, IReadOnlyList<string> errors)
    {
        Source = source ?? string.Empty;
        Clauses = clauses ?? throw new ArgumentNullException(nameof(clauses));
        Errors = errors ?? throw new ArgumentNullException(nameof(errors));
    }

    public string Source { get; }

    public IReadOnlyList<ClipboardQueryClause> Clauses { get; }

    public IReadOnlyList<string> Errors { get; }

    /// <summary>
    /// True when every clause holds; a negated clause holds when its condition does not. An empty
    /// query matches every item.
    /// </summary>
    public bool Matches(ClipboardItem item, ClipboardQueryContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (Clauses.Count == 0) return true;
        var document = ClipboardSearchDocument.Create(
            item,
            context,
            includeDefaultText: Clauses.Any(clause => clause.Field == ClipboardQueryField.Search));
        var nowUtc = DateTime.UtcNow;
        return Clauses.All(clause =>
            ClipboardQueryEvaluator.MatchesClause(document, clause, nowUtc) != clause.Negated);
    }
}
