/*
 * Declares window placement names only, with no sizes, positions or behaviour attached to any
 * value here.
 */
namespace GarroRex;

// Which named window arrangements exist.
public enum WindowLayout
{
    LeftHalf, RightHalf, TopHalf, BottomHalf, CenterHalf,
    TopLeft, TopRight, BottomLeft, BottomRight,
    FirstThird, CenterThird, LastThird, FirstTwoThirds, LastTwoThirds,
    Maximize, AlmostMaximize, MaximizeHeight, Center,
    Larger, Smaller, Restore, NextDisplay, PreviousDisplay,
}
