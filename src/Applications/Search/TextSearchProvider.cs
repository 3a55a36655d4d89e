/*
 * Search provider that returns a fixed list of text results, optionally followed by one result
 * built from the current clipboard text. The items are copied and checked for nulls at
 * construction. Each search runs on the thread pool and reads the clipboard through a
 * SearchClipboardReader. The clipboard entry takes its title, preview and keywords from a
 * length-capped copy, while its copy target keeps the full text. Apart from the null check, the
 * request is not used, so every search returns the same items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValroTra.UI.Windows;

namespace ValroTra.Applications.Search;

public sealed class TextSearchProvider : ISearchProvider
{
	private readonly SearchResultItem[] _items;
	private readonly bool _includeCurrentClipboard;
	private readonly int _maximumClipboardCharacters;
	private readonly SearchClipboardReader _clipboardReader = SearchClipboardReader.Shared;

	public TextSearchProvider(
		IEnumerable<SearchResultItem>? items = null,
		bool includeCurrentClipboard = true,
		int priority = 95,
		int maximumClipboardCharacters = 32768,
		string id = SearchSourceOrder.Text)
	{
		if (maximumClipboardCharacters <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(maximumClipboardCharacters));
		}

		// Copying to an array means later changes to the caller's collection do not affect the
		// results.
		var snapshot = items?.ToArray() ?? [];
		if (snapshot.Any(static item => item is null))
		{
			throw new ArgumentException("文本结果集合不能包含 null。", nameof(items));
		}

		_items = snapshot;
		_includeCurrentClipboard = includeCurrentClipboard;
		_maximumClipboardCharacters = maximumClipboardCharacters;
		ArgumentException.ThrowIfNullOrWhiteSpace(id);
		Id = id;
		Priority = priority;
	}

	/// <summary>
	/// Lets a different clipboard reader be supplied. This constructor always uses priority 95 and
	/// the default "text" id.
	/// </summary>
	internal TextSearchProvider(
		SearchClipboardReader clipboardReader,
		IEnumerable<SearchResultItem>? items = null,
		bool includeCurrentClipboard = true,
		int maximumClipboardCharacters = 32768)
		: this(items, includeCurrentClipboard, 95, maximumClipboardCharacters)
	{
		_clipboardReader = clipboardReader ?? throw new ArgumentNullException(nameof(clipboardReader));
	}

	public string Id { get; }

	public int Priority { get; }

	public Task<IReadOnlyList<SearchResultItem>> SearchAsync(
		SearchRequest request,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(request);
		cancellationToken.ThrowIfCancellationRequested();
		// Passing the token to Task.Run cancels the task if the token fires before the work
		// starts.
		return Task.Run(() => SearchCoreAsync(cancellationToken), cancellationToken);
	}

	private async Task<IReadOnlyList<SearchResultItem>> SearchCoreAsync(CancellationToken cancellationToken)
	{
		// The extra slot holds the optional clipboard entry.
		var resultItems = new List<SearchResultItem>(_items.Length + 1);
		resultItems.AddRange(_items);
		if (!_includeCurrentClipboard)
		{
			return resultItems;
		}

		cancellationToken.ThrowIfCancellationRequested();
		// 读取当前剪贴板中的文本，作为一条可复制的结果追加在末尾。
		var text = await _clipboardReader
			.ReadAsync(cancellationToken)
			.ConfigureAwait(false);
		cancellationToken.ThrowIfCancellationRequested();
		if (string.IsNullOrWhiteSpace(text))
		{
			return resultItems;
		}

		// Example: with the 32768 limit, a 40000-character text keeps its first 32768 characters,
		// or 32767 if character 32767 is a high surrogate.
		var captureLength = Math.Min(text.Length, _maximumClipboardCharacters);
		// 截断处不拆开代理对。
		if (captureLength < text.Length && char.IsHighSurrogate(text[captureLength - 1]))
		{
			--captureLength;
		}

		var captured = text[..captureLength];
		var title = SearchTextEntry.CreateTitle(captured);
		var preview = CreatePreview(captured);
		// The target receives the full text rather than the capped copy, so choosing the result
		// copies the whole clipboard content.
		resultItems.Add(new SearchResultItem(
			title,
			new ApplicationSearchTarget(ApplicationSearchResultKind.Text, text, null))
		{
			Description = preview,
			DataType = "当前剪贴板",
			Hint = "复制",
			Icon = "fa:Regular_Clipboard:#646B7B",
			StableKey = "clipboard:current",
			Keywords = new[] { captured, "文本", "剪贴板" }
		});

		return resultItems;
	}

	/// <summary>
	/// CR and LF each become a space, so CRLF turns into two spaces. Text longer than 160
	/// characters is cut to 160 and given "...", so a 200-character text yields 163 characters.
	/// </summary>
	private static string CreatePreview(string text)
	{
		var normalized = text
			.Replace("\r", " ", StringComparison.Ordinal)
			.Replace("\n", " ", StringComparison.Ordinal)
			.Trim();
		return normalized.Length > 160
			? normalized[..160] + "..."
			: normalized;
	}
}
