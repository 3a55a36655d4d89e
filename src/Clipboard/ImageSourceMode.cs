/*
 * Tells a static image apart from one played as an animated GIF.
 */
namespace ValroTra.Clipboard;

internal enum ImageSourceMode
{
  Static,
  AnimatedGif,
}
