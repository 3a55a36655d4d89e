/*
 * Settings bag for the screenshot editor. It holds the host's callbacks for save, errors, copy,
 * middle click and the context menu, along with extra toolbar buttons, drawing defaults and the
 * limits for long screenshots. Nothing here validates values. The long-screenshot overlap, append
 * and tolerance defaults pass the checks in LongScreenshotComposer.Compose, which needs both
 * counts to be at least 1 and the tolerance finite and non-negative. Compose also caps the overlap
 * one row below the shorter frame, so int.MaxValue means no limit there, and it measures the
 * tolerance as a 0 to 255 mean channel difference.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AppColor = System.Windows.Media.Color;

namespace ValroTra.Screenshot.Editing;

/// <summary>编辑器配置：控制右键菜单、中键动作和额外工具栏按钮。</summary>
public sealed class EditorOptions {
    /// <summary>保存回调（返回 false 可阻止保存）。</summary>
    public Func<EditorView, BitmapSource, bool>? SaveHandler { get; set; }

    /// <summary>错误回调。</summary>
    public Action<Exception>? OnError { get; set; }

    /// <summary>内部复制成功回调。</summary>
    public Action<BitmapSource>? OnCopied { get; set; }

    /// <summary>
    /// 中键动作回调。
    /// 签名：Func&lt;EditorView, bool&gt;，返回 true 表示已消费中键事件。
    /// </summary>
    public Func<EditorView, bool>? MiddleClickHandler { get; set; }

    /// <summary>工具栏额外按钮列表。</summary>
    public List<ToolbarButton> ExtraToolbarButtons { get; set; } = [];

    /// <summary>右键菜单创建回调。返回 null 使用默认菜单。</summary>
    public Func<EditorView, ContextMenu?>? CreateContextMenu { get; set; }

    /// <summary>调色板预设颜色。</summary>
    public AppColor[] ColorPresets { get; set; } = [
        Colors.Red, Colors.Yellow, Colors.Lime, Colors.Aqua, Colors.White
    ];

    /// <summary>默认线宽。</summary>
    public double DefaultThickness { get; set; } = 3;

    /// <summary>马赛克像素块尺寸。</summary>
    public int MosaicPixelSize { get; set; } = 14;

    /// <summary>长截图最多滚动帧数（不含初始选区截图）。</summary>
    public int LongScreenshotMaxFrames { get; set; } = 120;

    /// <summary>
    /// 长截图滚动时向 Windows 发送的滚轮增量。
    /// 默认 -120 为向下一格，可按目标应用的滚动手感调整。
    /// </summary>
    public int LongScreenshotWheelDelta { get; set; } = -120;

    /// <summary>长截图每次滚动后的最小等待时间，避免懒加载或平滑滚动尚未结束就抓帧。</summary>
    public int LongScreenshotScrollDelayMs { get; set; } = 650;

    /// <summary>每帧相对已保留画面至少要继续滚动的像素。</summary>
    public int LongScreenshotMinAppendPixels { get; set; } = 1;

    /// <summary>相邻帧重叠区域的最大搜索高度；默认不限制。</summary>
    public int LongScreenshotMaxOverlapPixels { get; set; } = int.MaxValue;

    /// <summary>长截图中间帧和最终结果的总内存上限。</summary>
    public int LongScreenshotMaxMemoryMegabytes { get; set; } = 512;

    /// <summary>
    /// RGB 平均差异容差，按 0 到 255 的通道值计算。
    /// 页面含动态内容或图片有压缩噪声时可调高。
    /// </summary>
    public double LongScreenshotOverlapTolerance { get; set; } = 18d;
}

/// <summary>工具栏自定义按钮。</summary>
public sealed class ToolbarButton {
    /// <summary>
    /// Keyboard shortcut for the button, given as a key plus modifiers; only the modifiers have a
    /// default.
    /// </summary>
    public Key ShortcutKey { get; set; }
    public ModifierKeys ShortcutModifiers { get; set; } = ModifierKeys.None;
    /// <summary>按钮图标（WPF Geometry 或任意 UIElement）。</summary>
    public object? Icon { get; set; }
    /// <summary>提示文本。</summary>
    public string? ToolTip { get; set; }
    /// <summary>点击回调。</summary>
    public Action<EditorView>? OnClick { get; set; }
}
