/*
 * Plays the pet's sprite-sheet rows on an Image. One row of the package's sheet is one animation
 * state; a frame timer steps through its frames while the animator is active. PlayLoop repeats a
 * state until another is chosen; Play runs a state a number of times and then returns to the idle
 * loop. The frame on screen answers per-pixel hit tests through the sheet's alpha masks.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ValroTra.Clipboard.Pet;

internal sealed class ClipboardPetAnimator : IDisposable
{
    private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(120);

    private readonly Image _image;
    private readonly ClipboardPetSpriteSheet _spriteSheet;
    private readonly DispatcherTimer _timer;
    private IReadOnlyList<BitmapSource> _frames = Array.Empty<BitmapSource>();
    private ClipboardPetAnimationState _state;
    private int _frameIndex;
    /// <summary>
    /// Passes left before the idle loop takes over again; 0 means the current state loops.
    /// </summary>
    private int _remainingPasses;
    private bool _isActive;
    private bool _disposed;

    /// <summary>
    /// The sheet is read once here, so the frame size stays fixed for the window's lifetime. The
    /// animator starts on the idle loop and stays still until SetActive(true).
    /// </summary>
    internal ClipboardPetAnimator(Image image, ClipboardPetPackage package)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(package);
        _image = image;
        _spriteSheet = package.GetSpriteSheet();
        _timer = new DispatcherTimer(DispatcherPriority.Render, image.Dispatcher)
        {
            Interval = FrameInterval
        };
        _timer.Tick += Timer_Tick;
        Start(ClipboardPetAnimationState.Idle, 0);
    }

    internal int FrameWidth => _spriteSheet.FrameWidth;

    internal int FrameHeight => _spriteSheet.FrameHeight;

    internal bool Supports(ClipboardPetAnimationState state)
    {
        return _spriteSheet.Supports(state);
    }

    /// <summary>
    /// Plays the state's row the given number of times, then goes back to the idle loop. A state
    /// the sheet lacks plays the idle frames instead.
    /// </summary>
    internal void Play(ClipboardPetAnimationState state, int repeatCount = 1)
    {
        Start(state, Math.Max(1, repeatCount));
    }

    internal void PlayLoop(ClipboardPetAnimationState state)
    {
        Start(state, 0);
    }

    /// <summary>
    /// A hidden pet stops its timer so it costs nothing; showing it resumes from the current frame.
    /// A counted play keeps the timer running on a one-frame row too, so that it still ends.
    /// </summary>
    internal void SetActive(bool isActive)
    {
        if (_disposed)
        {
            return;
        }

        _isActive = isActive;
        if (isActive && (_frames.Count > 1 || _remainingPasses > 0))
        {
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }
    }

    /// <summary>
    /// Maps a point in the displayed image (width × height in any unit) onto the current frame's
    /// pixels. Points outside, or an unsized image, count as not visible.
    /// </summary>
    internal bool IsVisiblePixel(double x, double y, double width, double height)
    {
        if (_frames.Count == 0 || width <= 0 || height <= 0 || x < 0 || y < 0 || x >= width || y >= height)
        {
            return false;
        }

        var frame = _frames[_frameIndex];
        var pixelX = (int)(x * frame.PixelWidth / width);
        var pixelY = (int)(y * frame.PixelHeight / height);
        return _spriteSheet.IsVisiblePixel(frame, pixelX, pixelY);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _timer.Stop();
        _timer.Tick -= Timer_Tick;
    }

    private void Start(ClipboardPetAnimationState state, int passes)
    {
        if (_disposed)
        {
            return;
        }

        _state = state;
        _frames = _spriteSheet.GetFrames(state);
        _frameIndex = 0;
        _remainingPasses = passes;
        _image.Source = _frames[0];
        SetActive(_isActive);
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        var next = _frameIndex + 1;
        if (next < _frames.Count)
        {
            _frameIndex = next;
            _image.Source = _frames[next];
            return;
        }

        // A finished pass of a counted state either starts the next pass or hands over to idle.
        if (_remainingPasses > 0 && --_remainingPasses == 0 && _state != ClipboardPetAnimationState.Idle)
        {
            Start(ClipboardPetAnimationState.Idle, 0);
            return;
        }

        _frameIndex = 0;
        _image.Source = _frames[0];
    }
}
