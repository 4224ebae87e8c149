/*
 * Declares an opaque 400-byte sequential value type that matches the layout of a native C++ class.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 400)]
[UnsafeValueType]
[NativeCppClass]
internal unsafe partial struct DewarpTransformer
{
    private long data;
}
