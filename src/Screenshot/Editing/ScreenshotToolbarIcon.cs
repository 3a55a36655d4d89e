/*
 * The icons ScreenshotToolbarIcons can draw for the screenshot editor's toolbar.
 */
namespace ValroTra.Screenshot.Editing;

/// <summary>截图编辑工具栏图标类型。</summary>
public enum ScreenshotToolbarIcon {
    Pen,
    Rectangle,
    Ellipse,
    Arrow,
    Text,
    Number,
    Mosaic,
    Undo,
    Redo,
    Clear,
    Extension,
    Close,
    LongScreenshot,
    Record,
    Save,
    Copy,
    Confirm,
    Stop,
    Pin,
    Ocr,
}
