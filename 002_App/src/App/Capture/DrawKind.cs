/*
 * Six numbered drawing levels, from zero to five.
 */
namespace App.Capture;

internal enum DrawKind
{
    Level0 = 0,
    Level1 = 1,
    Level2 = 2,
    Level3 = 3,
    Level4 = 4,
    Level5 = 5,
}
