/*
 * Four sequential ints in RECT order; Left 10 and Right 110 give Width 100.
 */
using System.Runtime.InteropServices;

namespace SolviDor.App.Native;

[StructLayout(LayoutKind.Sequential)]
internal struct NativeRect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;

    public int Width => Right - Left;
    public int Height => Bottom - Top;
}
