/*
 * Turns clipboard library entries into search results that are copied when chosen. The public
 * constructor picks the common or history reader; the internal one accepts any reader. SearchAsync
 * loads every entry through that reader and skips entries with blank titles. It does not filter on
 * the request, so every titled entry is returned, labelled and keyed by the mode.
 */
using ValroTra.Clipboard;
using ValroTra.UI.Windows;

namespace ValroTra.Applications.Search;

public sealed class ClipboardLibrarySearchProvider : ISearchProvider
{
	private readonly Func<CancellationToken, Task<IReadOnlyList<ClipboardLibraryEntry>>> _read;
	private readonly bool _common;

	public ClipboardLibrarySearchProvider(
		bool common = false,
		int priority = 55)
		: this(
			common,
			common
				? ClipboardLibrary.ReadCommonAsync
				: ClipboardLibrary.ReadHistoryAsync,
			priority)
	{
	}

	/// <summary>
	/// A null reader throws at construction, so SearchAsync can call _read without checking it.
	/// </summary>
	internal ClipboardLibrarySearchProvider(
		bool common,
		Func<CancellationToken, Task<IReadOnlyList<ClipboardLibraryEntry>>> read,
		int priority = 55)
	{
		_common = common;
		_read = read ??
			throw new ArgumentNullException(nameof(read));
		Priority = priority;
	}

	/// <summary>
	/// The Id depends on the mode, so a history provider and a common provider can both be
	/// registered without failing the catalog's duplicate-id check.
	/// </summary>
	public string Id => _common
		? "clipboard-common"
		: "clipboard-history";

	public int Priority { get; }

	public async Task<IReadOnlyList<SearchResultItem>> SearchAsync(
		SearchRequest request,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(request);

		// Cancellation is checked before the read, after it and once per entry, so a search that
		// has been superseded stops at any of these points.
		cancellationToken.ThrowIfCancellationRequested();
		IReadOnlyList<ClipboardLibraryEntry> entries = await _read(
			cancellationToken).ConfigureAwait(false);
		cancellationToken.ThrowIfCancellationRequested();

		List<SearchResultItem> results = new(entries.Count);
		foreach (ClipboardLibraryEntry entry in entries)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (string.IsNullOrWhiteSpace(entry.Title))
			{
				continue;
			}

			// In common mode the group title is appended to the source label, so group "Work"
			// gives the common label plus " · Work". A blank group title falls back to the plain
			// common label. History mode always uses one fixed label.
			string sourceText = _common
				? string.IsNullOrWhiteSpace(entry.GroupTitle)
					? "剪贴板常用"
					: "常用 · " + entry.GroupTitle
				: "剪贴历史";

			results.Add(new SearchResultItem(
				entry.Title,
				entry)
			{
				Description = string.IsNullOrWhiteSpace(entry.Preview)
					? sourceText
					: sourceText + " · " + entry.Preview,
				DataType = _common ? "常用" : "剪贴历史",
				Hint = "复制",
				Icon = entry.Icon,
				StableKey = Id + ":" + entry.GroupId + ":" + entry.Id,
				Keywords =
				[
					entry.SearchText,
					entry.GroupTitle,
					_common ? "常用 收藏" : "剪贴板 历史",
				],
			});
		}

		return results;
	}
}
