/*
 * Opaque eight-byte value type mirroring a native class, with no managed members.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size=8)]
internal struct IBaseFilter
{
    private long data;
}
