/*
 * Base class for layers that receive forwarded input: OverlayEngine only forwards input to layers
 * deriving from it, and calls OnInputError before removing the layer when a handler throws; every
 * other hook defaults to doing nothing.
 */
using System.Windows;
using System.Windows.Input;

namespace ValroTra.Screenshot.Hosting;

/// <summary>グローバル入力エラーをレイヤ通知へ変換する基底実装</summary>
internal abstract class OverlayInputLayerBase : IOverlayLayer
{
    public abstract UIElement View { get; }

    public abstract void OnInputError(Exception error);
    public virtual void OnAttach(OverlayContext context) { }
    public virtual void OnDetach() { }
    public virtual void OnPreviewKeyDown(KeyEventArgs e) { }
    public virtual void OnPreviewMouseDown(MouseButtonEventArgs e) { }
    public virtual void OnPreviewMouseUp(MouseButtonEventArgs e) { }
    public virtual void OnPreviewMouseMove(MouseEventArgs e) { }
}
