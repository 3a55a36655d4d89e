/*
 * A rule linking a source program path to a common group id, raising PropertyChanged for each
 * property only when its value actually changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ValroTra.Clipboard;

/// <summary>
/// 常用分组自动切换规则：来源程序成为被切换窗口时选中对应的常用分组。
/// </summary>
internal sealed class CommonGroupAutoSwitchRule : INotifyPropertyChanged
{
	private string _id = Guid.NewGuid().ToString("N");
	private string _sourceExePath = string.Empty;
	private string _commonGroupId = string.Empty;
	private bool _isEnabled = true;

	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// 稳定的规则标识。
	/// </summary>
	public string Id
	{
		get => _id;
		// A null or blank id is replaced by a fresh GUID, so Id is never empty.
		set => Set(ref _id, string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value);
	}

	/// <summary>
	/// 被切换的窗口来源程序 exe 绝对路径。
	/// </summary>
	public string SourceExePath
	{
		get => _sourceExePath;
		set => Set(ref _sourceExePath, value ?? string.Empty);
	}

	/// <summary>
	/// 匹配时应选中的常用分组标识。
	/// </summary>
	public string CommonGroupId
	{
		get => _commonGroupId;
		set => Set(ref _commonGroupId, value ?? string.Empty);
	}

	/// <summary>
	/// 全局自动切换启用后，这条规则是否参与匹配。
	/// </summary>
	public bool IsEnabled
	{
		get => _isEnabled;
		set => Set(ref _isEnabled, value);
	}

	/// <summary>
	/// Assigns and notifies only when the value differs under default equality, returning whether
	/// it did; CallerMemberName supplies the calling property's name.
	/// </summary>
	private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
	{
		if (EqualityComparer<T>.Default.Equals(field, value))
		{
			return false;
		}
		field = value;
		OnPropertyChanged(name);
		return true;
	}

	private void OnPropertyChanged([CallerMemberName] string? name = null)
	{
		if (!string.IsNullOrEmpty(name))
		{
			PropertyChanged?.Invoke(this, new(name));
		}
	}
}
