/*
 * Gives one layer a way to close itself; Close goes through RemoveFromAnyThread, so it does
 * nothing once that layer is no longer the active one.
 */
namespace ValroTra.Screenshot.Hosting;

/// <summary>単一レイヤへ付与されるオーバーレイ制御面</summary>
internal sealed class OverlayContext(OverlayEngine engine, IOverlayLayer layer)
{
    private readonly OverlayEngine _engine = engine;
    private readonly IOverlayLayer _layer = layer;

    /// <summary>オーバーレイを閉じて現在のレイヤを解放する</summary>
    public void Close()
        => _engine.RemoveFromAnyThread(_layer);
}
