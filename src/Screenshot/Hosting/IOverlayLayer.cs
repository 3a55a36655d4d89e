/*
 * One layer that OverlayEngine hosts: the view it shows full screen, and the calls it gets when it
 * is attached (with the context through which it can close itself) and detached.
 */
using System.Windows;

namespace ValroTra.Screenshot.Hosting;

/// <summary>オーバーレイに載せる単一レイヤ</summary>
internal interface IOverlayLayer
{
    /// <summary>ホストウィンドウに表示するビュー</summary>
    UIElement View { get; }

    /// <summary>ホストに追加された直後に呼ばれる</summary>
    void OnAttach(OverlayContext context);

    /// <summary>ホストから外された後に呼ばれる</summary>
    void OnDetach();
}
