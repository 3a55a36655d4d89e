namespace ValroTra.Applications.Search;

/// <summary>描述参与快速搜索的本地目录及是否包含其子目录。</summary>
/// <param name="Path">要搜索的目录绝对路径。</param>
/// <param name="IncludeSubdirectories">为 <see langword="true"/> 时同时搜索其子目录。</param>
public sealed record FileSystemSearchRoot(string Path, bool IncludeSubdirectories = true);
