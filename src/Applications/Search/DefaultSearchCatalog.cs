/*
 * Builds the search window's settings from DefaultSearchOptions. Options are validated first. A
 * provider is then added for each enabled source, each with its own priority, and caller-supplied
 * providers are appended after them. If the list ends up empty, a no-op provider is added. Ids
 * must be unique. The list then drives input presets, optional priority overrides from the source
 * order, menus and the selection handler.
 */
using ValroTra.UI.Windows;

namespace ValroTra.Applications.Search;

internal static class DefaultSearchCatalog
{
	public static ApplicationSearchOptions CreateOptions(
		DefaultSearchOptions options)
	{
		ArgumentNullException.ThrowIfNull(options);
		// Validation runs before any provider is built or any snapshot is taken.
		options.Validate();

		List<ISearchProvider> providers = [];
		if (options.IncludeCalculator)
		{
			providers.Add(new CalculatorSearchProvider(
				options.IncludeThousandsFormat,
				options.IncludeChineseUppercase,
				options.IncludeUnitConversion));
		}

		if (options.IncludeFileSearch)
		{
			string[] fileRoots = options.SnapshotFileRoots();
			FileSystemSearchRoot[] fileRootOptions = options.SnapshotFileRootOptions();
			providers.Add(new FileSystemSearchProvider(
				options.HasFileRoots ? fileRoots : null,
				options.MaxFileScanEntries,
				options.MaxFileResults,
				options.MaxRecentResults,
				priority: 70,
				roots: fileRootOptions));
		}

		if (options.IncludeTextSearch)
		{
			SearchResultItem[] textItems = options.SnapshotTextItems();
			// Text and URL catalog providers are added only when their snapshots contain items.
			// The web search provider is added whenever URL search is on.
			if (textItems.Length != 0)
			{
				providers.Add(new TextSearchProvider(
					textItems,
					includeCurrentClipboard: false,
					priority: 95));
			}
		}

		if (options.IncludeCurrentClipboard)
		{
			providers.Add(new TextSearchProvider(
				priority: 95,
				id: "clipboard-current",
				includeCurrentClipboard: true));
		}

		if (options.IncludeUrlSearch)
		{
			SearchResultItem[] urlItems = options.SnapshotUrlItems();
			if (urlItems.Length != 0)
			{
				providers.Add(new UrlCatalogSearchProvider(urlItems, priority: 85));
			}

			providers.Add(new WebSearchProvider(
				options.WebSearchUrlTemplate,
				priority: 30));
		}

		if (options.IncludeIpSearch)
		{
			providers.Add(new IpAddressSearchProvider(priority: 78));
		}

		if (options.IncludeClipboardHistory)
		{
			providers.Add(new ClipboardLibrarySearchProvider(
				common: false,
				priority: 55));
		}

		if (options.IncludeClipboardCommon)
		{
			providers.Add(new ClipboardLibrarySearchProvider(
				common: true,
				priority: 55));
		}

		// Bookmarks and history share one request, which is built even when neither source is
		// enabled. Only the history flag tells the two providers apart.
		BrowserCatalogReadRequest browserRequest =
			options.CreateBrowserRequest();

		if (options.IncludeBrowserBookmarks)
		{
			providers.Add(new BrowserCatalogSearchProvider(browserRequest));
		}

		if (options.IncludeBrowserHistory)
		{
			providers.Add(new BrowserCatalogSearchProvider(
				browserRequest,
				history: true));
		}

		providers.AddRange(options.SnapshotAdditionalProviders());
		// The int.MinValue fallback means the window always has at least one provider. It still
		// honours cancellation before returning no results.
		if (providers.Count == 0)
		{
			providers.Add(new DelegateSearchProvider(
				"$empty",
				static (_, cancellationToken) =>
				{
					cancellationToken.ThrowIfCancellationRequested();
					return Task.FromResult<IReadOnlyList<SearchResultItem>>(
						Array.Empty<SearchResultItem>());
				},
				int.MinValue));
		}

		// This runs after the caller's providers are appended, so one that reuses a built-in id
		// such as "clipboard-history" makes CreateOptions throw.
		EnsureUniqueProviderIds(providers);
		string[]? sourceOrder = options.SourceOrder is null
			? null
			: options.SnapshotSourceOrder();

		// A null SourceOrder leaves the priority overrides null and gives the presets no order.
		// The result menu factory reads options.InteractionFailed each time a menu is built, not
		// once here.
		return new ApplicationSearchOptions
		{
			Title = options.Title,
			Placeholder = options.Placeholder,
			InitialQuery = options.InitialQuery,
			SearchTitle = string.IsNullOrWhiteSpace(options.SearchTitle)
				? "全部"
				: options.SearchTitle,
			SearchIcon = options.SearchIcon,
			InputPresets = DefaultSearchNavigation.CreatePresets(
				providers,
				sourceOrder),
			ProviderPriorityOverrides = sourceOrder is null
				? null
				: SearchSourceOrder.CreatePriorityOverrides(providers, sourceOrder),
			ToolbarAction = new SearchToolbarAction(
				"fa:Solid_Cog:#63727F",
				"搜索管理",
				static window => DefaultSearchNavigation.OpenManagement(
					window,
					SearchManagementPage.Sources)),
			SearchHeaderContextMenuFactory = static window =>
				DefaultSearchNavigation.CreateHeaderMenu(window),
			ResultContextMenuFactory = (window, item, query) =>
				DefaultSearchResultContextMenu.Create(
					window,
					item,
					query,
					options.InteractionFailed),
			ProviderFilter = DefaultSearchNavigation.IncludesProvider,
			Scope = options.Scope,
			Providers = providers,
			MaxResults = options.MaxResults,
			SearchOnEmptyQuery = options.SearchOnEmptyQuery,
			DebounceInterval = options.DebounceInterval,
			ProviderTimeout = options.ProviderTimeout,
			HideOnResultInvoked = options.HideOnResultInvoked,
			ClearQueryOnHide = options.ClearQueryOnHide,
			IsPinned = options.IsPinned,
			Location = options.Location,
			EmptyQueryText = options.EmptyQueryText,
			NoResultsText = options.NoResultsText,
			LoadingText = options.LoadingText,
			SearchFailedText = options.SearchFailedText,
			OnSelectedAsync = CreateSelectionHandler(options),
			ProviderFailed = options.ProviderFailed,
			SearchFailed = options.SearchFailed,
			InteractionFailed = options.InteractionFailed,
		};
	}

	/// <summary>
	/// When built-in execution is off, the async callback wins over the sync one, and with neither
	/// set there is no handler. When it is on, the built-in action runs first and then the async
	/// callback, or else the sync one. With neither set, only the built-in action runs.
	/// </summary>
	private static Func<SearchResultItem, string, Task>? CreateSelectionHandler(
		DefaultSearchOptions options)
	{
		Func<SearchResultItem, string, Task>? customAsync = options.OnSelectedAsync;
		Action<SearchResultItem, string>? custom = options.OnSelected;
		if (!options.ExecuteBuiltInResults)
		{
			if (customAsync is not null)
			{
				return customAsync;
			}

			if (custom is not null)
			{
				return (item, query) =>
				{
					custom(item, query);
					return Task.CompletedTask;
				};
			}

			return null;
		}

		if (customAsync is null && custom is null)
		{
			return (item, _) => ApplicationSearchExecutor.ExecuteAsync(item);
		}

		return async (item, query) =>
		{
			// ConfigureAwait(true) resumes on the calling context, so on the WPF UI thread the
			// custom callback runs there too.
			await ApplicationSearchExecutor.ExecuteAsync(item).ConfigureAwait(true);
			if (customAsync is not null)
			{
				await customAsync(item, query).ConfigureAwait(true);
			}
			else
			{
				// This branch is reached only when at least one callback is set and customAsync is
				// null, so custom is non-null.
				custom!(item, query);
			}
		};
	}

	private static void EnsureUniqueProviderIds(
		IReadOnlyList<ISearchProvider> providers)
	{
		// Ids are trimmed and compared without case, so " Files" and "files" collide. Only the
		// first duplicate found is reported.
		string? duplicateId = providers
			.GroupBy(
				static provider => provider.Id.Trim(),
				StringComparer.OrdinalIgnoreCase)
			.Where(static group => group.Count() > 1)
			.Select(static group => group.Key)
			.FirstOrDefault();
		if (duplicateId is not null)
		{
			throw new ArgumentException(
				"搜索提供器 Id“" + duplicateId + "”重复。",
				nameof(DefaultSearchOptions.AdditionalProviders));
		}
	}
}
