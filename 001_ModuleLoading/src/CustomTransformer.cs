/*
 * Declares an opaque 448-byte sequential value type that matches the layout of a native C++ class.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 448)]
[NativeCppClass]
[UnsafeValueType]
internal unsafe partial struct CustomTransformer
{
    private long data;
}
