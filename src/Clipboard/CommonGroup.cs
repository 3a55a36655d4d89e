/*
 * A named group holding its own item list, raising PropertyChanged only when its title actually
 * changes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ValroTra.Clipboard;

/// <summary>
/// 常用分组：独立持久化的逻辑分组，一条记录可以同时属于多个分组。
/// </summary>
internal sealed class CommonGroup : INotifyPropertyChanged
{
	private string _title = string.Empty;

	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>稳定的非空标识，JSON 缺省时由历史存储层补齐。</summary>
	public string Id { get; set; } = Guid.NewGuid().ToString("N");

	/// <summary>标题；历史 JSON 缺省时由存储层补为空字符串。</summary>
	public string Title
	{
		get => _title;
		set
		{
			// Null is stored as an empty string, and assigning an equal title raises no event.
			value ??= string.Empty;
			if (_title == value)
			{
				return;
			}
			_title = value;
			PropertyChanged?.Invoke(this, new(nameof(Title)));
		}
	}

	/// <summary>这个分组持有的记录。</summary>
	public ObservableCollection<ClipboardItem> Items { get; set; } = new();
}
