/*
 * Reads and writes clipboard history and common groups as JSON arrays, with every item passing
 * through ClipboardItemConverter. The root must be an array, but each element is tried alone:
 * unreadable ones are skipped, items missing an Id get a new one, and wasCorrupt reports either
 * case so the caller can rewrite the file. Groups have their Items cut out before deserialization
 * and are read one by one through the same TryReadItem path as history items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using ValroTra.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValroTra.Clipboard;

/// <summary>
/// 剪贴板历史 JSON 的统一读写入口。
/// </summary>
internal static class ClipboardHistoryJson
{
	private static readonly JsonSerializerSettings Settings = new()
	{
		Converters = { new ClipboardItemConverter() }
	};

	/// <summary>
	/// 读取历史项；跳过损坏项而不把文件整体判为损坏。
	/// </summary>
	public static List<ClipboardItem> ReadItems(string json)
	{
		return ReadItems(json, out _);
	}

	/// <summary>
	/// 读取历史项并返回是否跳过了损坏项。
	/// </summary>
	public static List<ClipboardItem> ReadItems(string json, out bool wasCorrupt)
	{
		var array = ReadArray(json);
		var serializer = JsonSerializer.Create(Settings);
		var items = new List<ClipboardItem>();
		wasCorrupt = false;
		// One bad element never aborts the loop; a skipped element or a repaired item both set
		// wasCorrupt.
		foreach (var token in array)
		{
			if (TryReadItem(token, serializer, out var item, out var itemWasRepaired))
			{
				items.Add(item);
				wasCorrupt |= itemWasRepaired;
			}
			else
			{
				wasCorrupt = true;
			}
		}
		return items;
	}

	/// <summary>
	/// 读取历史项为可观察集合。
	/// </summary>
	public static ObservableCollection<ClipboardItem> ReadItemsCollection(string? json, out bool wasCorrupt)
	{
		return new(ReadItems(json!, out wasCorrupt));
	}

	/// <summary>
	/// 写入剪贴板历史。
	/// </summary>
	public static string WriteItems(IEnumerable<ClipboardItem> items, bool indented = false)
	{
		return JsonConvert.SerializeObject(
			items,
			indented ? Formatting.Indented : Formatting.None,
			Settings);
	}

	/// <summary>
	/// 读取常用分组文件，并保留能正常反序列化的记录。
	/// </summary>
	public static ObservableCollection<CommonGroup> ReadCommonGroupsCollection(string? json)
	{
		return ReadCommonGroupsCollection(json, out _);
	}

	/// <summary>
	/// 读取常用分组文件，并返回是否跳过了损坏项。
	/// </summary>
	public static ObservableCollection<CommonGroup> ReadCommonGroupsCollection(string? json, out bool wasCorrupt)
	{
		var array = ReadArray(json);
		var serializer = JsonSerializer.Create(Settings);
		var groups = new List<CommonGroup>();
		wasCorrupt = false;
		foreach (var token in array)
		{
			if (TryReadGroup(token, serializer, out var group, out var itemWasCorrupt))
			{
				groups.Add(group);
				wasCorrupt |= itemWasCorrupt;
			}
			else
			{
				wasCorrupt = true;
			}
		}
		return new(groups);
	}

	/// <summary>
	/// 写入常用分组文件。
	/// </summary>
	public static string WriteCommonGroups(IEnumerable<CommonGroup> groups, bool indented = false)
	{
		return JsonConvert.SerializeObject(
			groups,
			indented ? Formatting.Indented : Formatting.None,
			Settings);
	}

	private static JArray ReadArray(string? json)
	{
		JsonTextValidator.Validate(json);
		using var stringReader = new StringReader(json!);
		using var reader = new JsonTextReader(stringReader)
		{
			DateParseHandling = DateParseHandling.None
		};
		// The root gets no tolerance: anything but an array makes JArray.Load throw and the whole
		// read fail.
		return JArray.Load(reader);
	}

	private static bool TryReadGroup(
		JToken groupToken,
		JsonSerializer serializer,
		out CommonGroup group,
		out bool itemWasCorrupt)
	{
		group = null!;
		itemWasCorrupt = false;
		if (groupToken is not JObject groupObject)
		{
			return false;
		}

		try
		{
			// Working on a clone leaves the caller's token intact. Items is cut out so the group
			// deserializes without them, and each item is then read separately so one bad item
			// cannot discard the group.
			var groupWithoutItems = (JObject)groupObject.DeepClone();
			var missingId = IsMissingOrBlankString(groupWithoutItems, nameof(CommonGroup.Id));
			var itemsProperty = groupWithoutItems.Property(nameof(CommonGroup.Items), StringComparison.OrdinalIgnoreCase);
			var itemsToken = itemsProperty?.Value;
			itemsProperty?.Remove();

			var readGroup = groupWithoutItems.ToObject<CommonGroup>(serializer);
			if (readGroup == null)
			{
				return false;
			}
			group = readGroup;

			var items = new ObservableCollection<ClipboardItem>();
			if (itemsToken != null && itemsToken.Type != JTokenType.Null)
			{
				// A missing or null Items gives an empty list, but a non-array such as a string
				// rejects the whole group.
				if (itemsToken is not JArray array)
				{
					group = null!;
					return false;
				}
				foreach (var itemToken in array)
				{
					if (TryReadItem(itemToken, serializer, out var item, out var itemWasRepaired))
					{
						items.Add(item);
						itemWasCorrupt |= itemWasRepaired;
					}
					else
					{
						itemWasCorrupt = true;
					}
				}
			}

			// Absence of Id is taken from the raw token because CommonGroup's initializer gives
			// every new instance a GUID, which would hide a missing Id on the deserialized group.
			itemWasCorrupt |= missingId || string.IsNullOrWhiteSpace(group.Id);
			group.Id = string.IsNullOrWhiteSpace(group.Id) ? Guid.NewGuid().ToString("N") : group.Id;
			group.Title ??= string.Empty;
			group.Items = items;
			return true;
		}
		catch (JsonException)
		{
			group = null!;
			return false;
		}
	}

	private static bool TryReadItem(
		JToken itemToken,
		JsonSerializer serializer,
		out ClipboardItem item,
		out bool wasRepaired)
	{
		item = null!;
		wasRepaired = false;
		try
		{
			// The Id is judged on the raw token and on the result, so an absent, null or blank Id
			// all count as a repair.
			var missingId = itemToken is JObject itemObject && IsMissingOrBlankString(itemObject, nameof(ClipboardItem.Id));
			var readItem = itemToken.ToObject<ClipboardItem>(serializer);
			if (readItem == null)
			{
				return false;
			}
			// Only a missing Id counts as a repair; the other fixes made by NormalizeItem leave
			// wasRepaired false.
			wasRepaired = missingId || string.IsNullOrWhiteSpace(readItem.Id);
			item = NormalizeItem(readItem);
			return true;
		}
		catch (JsonException)
		{
			return false;
		}
	}

	private static bool IsMissingOrBlankString(JObject value, string propertyName)
	{
		var token = value.GetValue(propertyName, StringComparison.OrdinalIgnoreCase);
		// Non-string tokens are judged by their text, so an Id of 5 counts as present while "  "
		// counts as blank.
		return token == null || token.Type == JTokenType.Null || string.IsNullOrWhiteSpace(token.ToString());
	}

	/// <summary>
	/// Fills null fields with empty values for each known item kind, so callers need not null-check
	/// them; a blank SourceProcessPath becomes null and any other is trimmed.
	/// </summary>
	private static ClipboardItem NormalizeItem(ClipboardItem item)
	{
		item.Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id;
		item.SourceProcessPath = string.IsNullOrWhiteSpace(item.SourceProcessPath) ? null : item.SourceProcessPath.Trim();
		item.HtmlText ??= string.Empty;
		switch (item)
		{
			case TextClipboardItem text:
				text.Text ??= string.Empty;
				text.Title ??= string.Empty;
				text.Icon ??= string.Empty;
				break;
			case ImageClipboardItem image:
				image.ImagePath ??= string.Empty;
				image.ImageHash ??= string.Empty;
				break;
			case FileClipboardItem file:
				// A null list becomes empty and blank paths are dropped: [" C:\a.txt ", ""]
				// becomes ["C:\a.txt"].
				file.FilePaths = (file.FilePaths ?? [])
					.Where(static path => !string.IsNullOrWhiteSpace(path))
					.Select(static path => path.Trim())
					.ToArray();
				break;
			case CustomFormatClipboardItem custom:
				custom.DataFormat ??= string.Empty;
				custom.Title ??= string.Empty;
				custom.PayloadJson ??= string.Empty;
				// OfType drops null preview entries before the loop fills their null fields.
				custom.PreviewItems = (custom.PreviewItems ?? [])
					.OfType<CustomFormatPreviewItem>()
					.ToList();
				foreach (var preview in custom.PreviewItems)
				{
					preview.Icon ??= string.Empty;
					preview.Title ??= string.Empty;
					preview.Description ??= string.Empty;
					preview.Action ??= string.Empty;
				}
				break;
		}
		return item;
	}
}
