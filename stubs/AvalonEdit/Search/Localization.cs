// Stand-in for AvalonEdit's search Localization: the texts that the search panel shows. No WPF.
namespace ICSharpCode.AvalonEdit.Search;

/// <summary>
/// The search panel's tool tips and messages; derive to change them.
/// </summary>
public class Localization
{
    public virtual string MatchCaseText => "区分大小写";

    public virtual string MatchWholeWordsText => "全字匹配";

    public virtual string UseRegexText => "使用正则表达式";

    public virtual string FindNextText => "查找下一个 (F3)";

    public virtual string FindPreviousText => "查找上一个 (Shift+F3)";

    public virtual string ErrorText => "错误：";

    public virtual string NoMatchesFoundText => "未找到匹配项";
}
