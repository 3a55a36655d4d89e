/*
 * The payload of a launcher result: what kind of action opens it, the value that action uses, the
 * query that produced it and, for a file reached through a shortcut, the path to launch instead.
 */
namespace ValroTra.Applications.Search;

/// <summary>一个搜索结果的打开目标：种类、值、产生它的查询，以及可选的启动路径。</summary>
/// <param name="Kind">决定打开动作的结果种类。</param>
/// <param name="Value">路径、网址或要复制的文本。</param>
/// <param name="Query">产生此结果的查询；没有时为 <see langword="null"/>。</param>
public sealed record ApplicationSearchTarget(
    ApplicationSearchResultKind Kind,
    string Value,
    string? Query = null)
{
    /// <summary>实际启动的路径（如快捷方式）；为 <see langword="null"/> 时打开 <see cref="Value"/>。</summary>
    public string? LaunchPath { get; init; }
}
