/*
 * Lists the animation states a pet can play; the pet window falls back to Running when a package
 * lacks a directional state, and returns to Idle after drags.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ValroTra.Utilities;

namespace ValroTra.Clipboard.Pet;

internal enum ClipboardPetAnimationState
{
  Idle = 0,
  RunningRight = 1,
  RunningLeft = 2,
  Waving = 3,
  Jumping = 4,
  Failed = 5,
  Waiting = 6,
  Running = 7,
  Review = 8,
}
