/*
 * Converts pasted text into URL or text entries for the search catalog. ParseUrls reads one line
 * at a time and takes a title, URL and keywords from tab, pipe or Markdown forms. It then
 * normalises the URL and counts rejected and repeated lines. ParseTexts cuts text into lines,
 * blank-line paragraphs or one block and drops empty or repeated content. CreatePhrasePack
 * supplies one of two fixed sets of ready-made reply entries.
 */
using System.Text.RegularExpressions;
using ValroTra.Applications.Search;

namespace ValroTra.Applications.Search;

/// <summary>描述链接批量识别的结果。</summary>
public sealed record SearchUrlImportResult(
    IReadOnlyList<SearchUrlEntry> Entries,
    int InvalidLines,
    int DuplicateLines);

/// <summary>将粘贴文本按可检查的行、段落或片段转换为条目模型。</summary>
public static class SearchBatchImport
{
    /// <summary>从文本中识别 HTTP 或 HTTPS 链接，同时接受 Markdown 链接和 TSV/管道分隔格式。</summary>
    public static SearchUrlImportResult ParseUrls(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var entries = new List<SearchUrlEntry>();
        // 同一次粘贴中的相同 URL 只保留一条。
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        var invalid = 0;
        var duplicates = 0;

        // Splitting on both characters and dropping empties treats CRLF, CR and LF alike and skips
        // blank lines; lines of only whitespace are skipped after trimming and count as neither
        // invalid nor duplicate.
        foreach (var raw in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var title = string.Empty;
            var keywords = string.Empty;
            var candidate = line;

            // 批量导入格式：标题、链接、关键词。优先使用 Tab，
            // 否则接受管道符作为字段分隔。
            var fields = line.Contains('\t')
                ? line.Split('\t')
                : line.Contains('|') && !line.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? line.Split('|', 3)
                    : [line];
            if (fields.Length >= 2)
            {
                title = fields[0].Trim();
                candidate = fields[1].Trim();
                keywords = fields.Length > 2
                    ? string.Join(" ", fields.Skip(2)).Trim()
                    : string.Empty;
            }
            else
            {
                // Markdown 链接格式：[标题](https://example.com)
                var match = Regex.Match(line, @"^\[(.+)\]\((https?://\S+)\)$",
                                        RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
                if (match.Success)
                {
                    title = match.Groups[1].Value;
                    candidate = match.Groups[2].Value;
                }
            }

            // 规范化 URL。
            if (!SearchSettings.TryNormalizeCatalogUrl(candidate, out var url))
            {
                invalid++;
                continue;
            }

            if (!seen.Add(url))
            {
                duplicates++;
                continue;
            }

            entries.Add(new SearchUrlEntry
            {
                Title = title.Length > 0 ? title : new Uri(url).Host,
                Url = url,
                Keywords = keywords
            });
        }

        return new SearchUrlImportResult(entries, invalid, duplicates);
    }

    /// <summary>按单行、空行分段或首个制表符拆分文本；勾选列表始终按单行识别。</summary>
    public static IReadOnlyList<SearchTextEntry> ParseTexts(
        string text,
        SearchTextImportMode mode = SearchTextImportMode.Lines,
        string group = "")
    {
        ArgumentNullException.ThrowIfNull(text);
        var source = mode switch
        {
            SearchTextImportMode.Lines => text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries),
            SearchTextImportMode.Paragraphs => Regex.Split(
                    text,
                    @"(?>\r\n|\r|\n)[\t ]*(?>\r\n|\r|\n)",
                    RegexOptions.None,
                    TimeSpan.FromMilliseconds(100))
                .Select(value => value.Trim('\r', '\n')),
            SearchTextImportMode.Single => [text],
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };

        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        var entries = new List<SearchTextEntry>();
        foreach (var segment in source)
        {
            var content = segment;
            var title = string.Empty;
            // Only line mode reads a title before the first tab; the content after the tab is kept
            // untrimmed.
            var tab = mode == SearchTextImportMode.Lines ? segment.IndexOf('\t') : -1;
            if (tab >= 0)
            {
                title = segment[..tab].Trim();
                content = segment[(tab + 1)..];
            }

            // Duplicates are compared by exact content after any title is split off, so the same
            // text under different titles keeps only the first.
            if (string.IsNullOrWhiteSpace(content) || !seen.Add(content))
            {
                continue;
            }

            entries.Add(new SearchTextEntry
            {
                Title = title.Length == 0
                    ? SearchTextEntry.CreateTitle(content)
                    : title,
                Content = content,
                Group = group.Trim()
            });
        }
        return entries;
    }

    /// <summary>
    /// Builds new entries on each call from one of two fixed phrase lists and tags every entry with
    /// the group label of the chosen list.
    /// </summary>
    internal static IReadOnlyList<SearchTextEntry> CreatePhrasePack(bool work) => (work
        ? new (string Title, string Content)[]
        {
            ("已收到", "已收到，我会尽快处理，完成后及时反馈。"),
            ("确认需求", "为了确保理解一致，麻烦补充一下预期效果、使用场景和完成时间。"),
            ("进度反馈", "目前正在处理中，如有需要确认的地方，我会及时联系你。"),
            ("补充资料", "麻烦提供相关文件或示例，方便进一步确认和处理。"),
            ("提交审核", "相关内容已整理完成，请查收并确认；如需调整，欢迎直接标注。"),
            ("安排沟通", "方便时我们一起确认一下细节，避免后续返工。"),
            ("暂缓处理", "这项内容还需要进一步确认，我会在信息齐全后继续处理。"),
            ("完成反馈", "已处理完成，请检查是否符合预期。如有问题，我会继续跟进。")
        }
        : new (string Title, string Content)[]
        {
            ("谢谢", "谢谢你的帮助！"),
            ("稍后回复", "现在不太方便，稍后我会回复你。"),
            ("确认时间", "这个时间可以，我们到时联系。"),
            ("请稍等", "请稍等一下，我确认后马上回复。"),
            ("没问题", "好的，没问题。"),
            ("礼貌拒绝", "感谢邀请，这次暂时无法参加，祝一切顺利。"),
            ("表达歉意", "抱歉给你带来不便，我会尽快处理。"),
            ("提醒查看", "相关信息已发出，方便时请查看一下。")
        })
        .Select(value => new SearchTextEntry
        {
            Title = value.Title,
            Content = value.Content,
            Group = work ? "工作沟通" : "日常回复"
        })
        .ToArray();
}
