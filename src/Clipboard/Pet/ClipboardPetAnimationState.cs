/*
 * Animation states a pet can be asked to play, from idle and directional running to waving. The
 * pet window falls back to Running when a directional state is unsupported.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using ValroTra.Utilities;
using ValroTra.Utilities.Win32;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using PixelFormat = System.Windows.Media.PixelFormat;

namespace ValroTra.Clipboard.Pet;

internal enum ClipboardPetAnimationState
{
    Idle,
    RunningRight,
    RunningLeft,
    Waving,
    Jumping,
    Failed,
    Waiting,
    Running,
    Review
}
