/*
 * Turns settings JSON into a usable ClipboardSettings and reports through wasNormalized whether
 * the stored text should be rewritten. Read gets exactly one JSON object from ParseDocument,
 * removes a legacy boolean property, deserializes, and throws JsonSerializationException for input
 * that is structurally unusable, such as null lists or null entries. Input that is only out of
 * range or incomplete is repaired instead: numbers are clamped, null strings filled, ignored paths
 * cleaned, and search presets deduplicated and capped by NormalizeSearchPresets. CreateSnapshot
 * gives a copy whose collections can be edited without touching the live instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using ValroTra.Clipboard.Pet;
using ValroTra.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValroTra.Clipboard;

/// <summary>
/// 显式保存剪贴板插件设置，避免序列化 WPF 控件对象。
/// </summary>
internal sealed class ClipboardSettings
{
	/// <summary>搜索预设最大数量。</summary>
	internal const int MaximumSearchPresetCount = 32;

	/// <summary>
	/// Replace makes the serializer build new collections instead of adding into the ones the
	/// property initializers create; without it, deserialized Filters would be appended after the
	/// five defaults. Unknown properties are ignored rather than failing.
	/// </summary>
	private static readonly JsonSerializerSettings JsonSettings = new()
	{
		MissingMemberHandling = MissingMemberHandling.Ignore,
		ObjectCreationHandling = ObjectCreationHandling.Replace
	};

	/// <summary>
	/// 解析并补齐剪贴板设置；对非法 JSON 抛出异常。
	/// </summary>
	/// <param name="json">设置 JSON 文本。</param>
	/// <param name="wasNormalized">设置是否需要补齐。</param>
	/// <returns>可用的设置对象。</returns>
	public static ClipboardSettings Read(string json, out bool wasNormalized)
	{
		var root = ParseDocument(json);
		// The legacy property is accepted only as a boolean and is removed before deserialization.
		// Its presence alone sets wasNormalized, so the next save drops it; the lookup ignores
		// case.
		var ignoredSetting = root.Property("OnlineWebsiteIconsEnabled", StringComparison.OrdinalIgnoreCase);
		if (ignoredSetting != null)
		{
			if (ignoredSetting.Value.Type != JTokenType.Boolean)
			{
				throw new JsonSerializationException("旧版网址图标设置必须是布尔值。");
			}
			ignoredSetting.Remove();
		}
		var settings = root.ToObject<ClipboardSettings>(JsonSerializer.Create(JsonSettings))
			?? throw new JsonSerializationException("剪贴板设置必须是 JSON 对象。");
		// Null lists and null entries are thrown, not repaired, so a caller can tell an unusable
		// file from one that only needs rewriting.
		if (settings.Filters == null
			|| settings.IgnoredSourceExePaths == null
			|| settings.AutoSwitchCommonGroupRules == null
			|| settings.SearchPresets == null
			|| settings.ClipboardPetSettings == null)
		{
			throw new JsonSerializationException("剪贴板设置对象和列表不能为 null。");
		}
		if (settings.Filters.Any(static filter => filter == null)
			|| settings.AutoSwitchCommonGroupRules.Any(static rule => rule == null)
			|| settings.SearchPresets.Any(static preset => preset == null))
		{
			throw new JsonSerializationException("剪贴板设置列表不能包含 null。");
		}

		// Clamping marks a rewrite only when a value moves: MaxItems 50 becomes 100, 5000 becomes
		// 3000, and a paste delay of 10 becomes 50.
		var maxItems = Math.Clamp(settings.MaxItems, 100, 3000);
		var pasteDelay = Math.Clamp(settings.PasteBeforeSendDelayMs, 50, 2000);
		wasNormalized = ignoredSetting != null
			|| settings.MaxItems != maxItems
			|| settings.PasteBeforeSendDelayMs != pasteDelay;
		settings.MaxItems = maxItems;
		settings.PasteBeforeSendDelayMs = pasteDelay;
		// These fill strings that were null in the JSON; filling them does not set wasNormalized.
		settings.AccentColor ??= "#2196F3";
		settings.WindowPosition ??= string.Empty;
		settings.ToggleWindowHotkey ??= string.Empty;
		settings.ActiveFilterKey ??= "all";
		// An empty filter list is replaced by the five built-in filters and marked for saving.
		if (settings.Filters.Count == 0)
		{
			settings.Filters = CreateDefaultFilters();
			wasNormalized = true;
		}

		// Blank paths are dropped, the rest trimmed, and case-insensitive duplicates keep the
		// first occurrence: [" C:\a.exe", "c:\A.EXE", ""] becomes ["C:\a.exe"]. The ordinal
		// SequenceEqual below notices even a trim-only change.
		var ignoredPaths = settings.IgnoredSourceExePaths
			.Where(static path => !string.IsNullOrWhiteSpace(path))
			.Select(static path => path.Trim())
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();
		if (!settings.IgnoredSourceExePaths.SequenceEqual(ignoredPaths))
		{
			settings.IgnoredSourceExePaths = new(ignoredPaths);
			wasNormalized = true;
		}

		wasNormalized |= NormalizeSearchPresets(settings);
		wasNormalized |= settings.ClipboardPetSettings.Normalize();

		return settings;
	}

	/// <summary>
	/// Rebuilds settings.SearchPresets and returns whether anything changed. Presets whose own
	/// Normalize fails are dropped; then query and Id are checked case-insensitively with the first
	/// one winning, and at most MaximumSearchPresetCount are kept, so 40 distinct valid presets
	/// leave the first 32. The query is recorded before the Id check, so a preset dropped for a
	/// duplicate Id still blocks later presets with its query.
	/// </summary>
	private static bool NormalizeSearchPresets(ClipboardSettings settings)
	{
		var normalized = new ObservableCollection<ClipboardSearchPreset>();
		var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var queries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var needsSave = settings.SearchPresets.Count > MaximumSearchPresetCount;

		foreach (var original in settings.SearchPresets)
		{
			// The old values are captured because Normalize changes the preset in place. Kind is
			// compared separately because DateTime equality compares only ticks.
			var originalId = original.Id;
			var originalTitle = original.Title;
			var originalQuery = original.Query;
			var originalCreatedAtUtc = original.CreatedAtUtc;
			if (!original.Normalize())
			{
				needsSave = true;
				continue;
			}

			needsSave |= !string.Equals(originalId, original.Id, StringComparison.Ordinal)
				|| !string.Equals(originalTitle, original.Title, StringComparison.Ordinal)
				|| !string.Equals(originalQuery, original.Query, StringComparison.Ordinal)
				|| originalCreatedAtUtc != original.CreatedAtUtc
				|| originalCreatedAtUtc.Kind != original.CreatedAtUtc.Kind;
			if (!queries.Add(original.Query) || !ids.Add(original.Id))
			{
				needsSave = true;
				continue;
			}

			normalized.Add(original);
			if (normalized.Count == MaximumSearchPresetCount)
			{
				if (settings.SearchPresets.Count > normalized.Count)
				{
					needsSave = true;
				}
				break;
			}
		}

		if (settings.SearchPresets.Count != normalized.Count
			|| !settings.SearchPresets.SequenceEqual(normalized))
		{
			settings.SearchPresets = normalized;
			needsSave = true;
		}
		return needsSave;
	}

	private static JObject ParseDocument(string json)
	{
		ArgumentNullException.ThrowIfNull(json);
		JsonTextValidator.Validate(json);
		using var stringReader = new StringReader(json);
		// Date-like strings stay plain strings, and duplicate property names throw, so
		// {"MaxItems":1,"MaxItems":2} is rejected instead of silently keeping one value.
		using var reader = new JsonTextReader(stringReader)
		{
			DateParseHandling = DateParseHandling.None
		};
		var document = JToken.Load(reader, new JsonLoadSettings
		{
			DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
		});
		// Reading past the first value rejects trailing content, so "{} {}" fails instead of
		// loading only the first object.
		while (reader.Read())
		{
			if (reader.TokenType != JsonToken.None)
			{
				throw new JsonSerializationException("设置包含多段 JSON 内容。");
			}
		}
		// A valid root that is not an object, such as [] or 5, is rejected.
		return document as JObject ?? throw new JsonSerializationException("剪贴板设置必须是 JSON 对象。");
	}

	/// <summary>窗口是否固定显示；为 true 时点击其他窗口不自动隐藏。</summary>
	public bool IsFixed { get; set; }

	/// <summary>失去激活时折叠到底部。</summary>
	public bool CollapseOnDeactivate { get; set; }

	/// <summary>始终以纯文本发送文本和富文本片段。默认关闭。</summary>
	public bool SendTextAsPlainText { get; set; }

	/// <summary>根据被切换窗口自动选中匹配的常用分组。默认关闭。</summary>
	public bool AutoSwitchCommonGroupEnabled { get; set; }

	/// <summary>筛选规则。</summary>
	[JsonProperty(Required = Required.DisallowNull)]
	public ObservableCollection<ClipboardFilterRule> Filters { get; set; } = CreateDefaultFilters();

	/// <summary>不保存其剪贴板内容的来源程序 exe 绝对路径。</summary>
	[JsonProperty(Required = Required.DisallowNull)]
	public ObservableCollection<string> IgnoredSourceExePaths { get; set; } = new();

	/// <summary>当来源程序成为被切换窗口时，自动选中的常用分组规则。</summary>
	[JsonProperty(Required = Required.DisallowNull)]
	public ObservableCollection<CommonGroupAutoSwitchRule> AutoSwitchCommonGroupRules { get; set; } = new();

	/// <summary>用户保存的常用搜索条件。</summary>
	[JsonProperty(Required = Required.DisallowNull)]
	public ObservableCollection<ClipboardSearchPreset> SearchPresets { get; set; } = new();

	/// <summary>最大记录条数（100～3000）。</summary>
	public int MaxItems { get; set; } = 1000;

	/// <summary>强调色 HEX，如 #2196F3。</summary>
	public string AccentColor { get; set; } = "#2196F3";

	/// <summary>点击发送前先粘贴的延迟毫秒（50～2000）。</summary>
	public int PasteBeforeSendDelayMs { get; set; } = 50;

	/// <summary>捕获新剪贴板记录时显示通知。默认开启，旧设置缺少此属性时也会启用。</summary>
	public bool CaptureNotificationEnabled { get; set; } = true;

	/// <summary>启用桌宠捕获动画。默认开启。</summary>
	public bool ClipboardPetEnabled { get; set; } = true;

	/// <summary>桌宠设置。</summary>
	[JsonProperty(Required = Required.DisallowNull)]
	public ClipboardPetSettings ClipboardPetSettings { get; set; } = new();

	/// <summary>上次收起时的窗口位置。</summary>
	public string WindowPosition { get; set; } = string.Empty;

	/// <summary>呼出全局快捷键，为空时不监听。</summary>
	public string ToggleWindowHotkey { get; set; } = string.Empty;

	/// <summary>夺取 Windows 自带的 Win+V 剪贴板面板。默认关闭。</summary>
	public bool TakeOverWinV { get; set; }

	/// <summary>当前选中的筛选键。</summary>
	public string ActiveFilterKey { get; set; } = "all";

	/// <summary>
	/// 返回不与当前实例共享集合的完整副本。
	/// </summary>
	public ClipboardSettings CreateSnapshot()
	{
		// Collections and rule objects are rebuilt, so adding, removing or editing an entry in the
		// snapshot leaves this instance unchanged. Pet settings and presets are copied through
		// their Clone methods, and strings are shared because they are immutable.
		return new()
		{
			IsFixed = IsFixed,
			MaxItems = MaxItems,
			AccentColor = AccentColor,
			PasteBeforeSendDelayMs = PasteBeforeSendDelayMs,
			CaptureNotificationEnabled = CaptureNotificationEnabled,
			ClipboardPetEnabled = ClipboardPetEnabled,
			CollapseOnDeactivate = CollapseOnDeactivate,
			SendTextAsPlainText = SendTextAsPlainText,
			AutoSwitchCommonGroupEnabled = AutoSwitchCommonGroupEnabled,
			WindowPosition = WindowPosition,
			ToggleWindowHotkey = ToggleWindowHotkey,
			TakeOverWinV = TakeOverWinV,
			ActiveFilterKey = ActiveFilterKey,
			ClipboardPetSettings = ClipboardPetSettings.Clone(),
			Filters = new(Filters.Select(static filter => new ClipboardFilterRule
			{
				Id = filter.Id,
				Title = filter.Title,
				DataType = filter.DataType,
				IsEnabled = filter.IsEnabled,
				SourceExePaths = new(filter.SourceExePaths)
			})),
			IgnoredSourceExePaths = new(IgnoredSourceExePaths),
			AutoSwitchCommonGroupRules = new(AutoSwitchCommonGroupRules.Select(static rule => new CommonGroupAutoSwitchRule
			{
				Id = rule.Id,
				SourceExePath = rule.SourceExePath,
				CommonGroupId = rule.CommonGroupId,
				IsEnabled = rule.IsEnabled
			})),
			SearchPresets = new(SearchPresets.Select(static preset => preset.Clone()))
		};
	}

	/// <summary>
	/// Each call builds new rule objects, so settings instances never share a default list; "all"
	/// matches the default ActiveFilterKey.
	/// </summary>
	public static ObservableCollection<ClipboardFilterRule> CreateDefaultFilters()
	{
		return new()
		{
			ClipboardFilterRule.Create("all", "全部", "All"),
			ClipboardFilterRule.Create("text", "文本", "Text"),
			ClipboardFilterRule.Create("image", "图片", "Image"),
			ClipboardFilterRule.Create("file", "文件", "File"),
			ClipboardFilterRule.Create("custom", "自定义", "CustomFormat")
		};
	}
}
