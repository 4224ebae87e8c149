/*
 * Declares an opaque 24-byte sequential value type that matches a native C++ class layout.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct _variant_t
{
    private long data;
}
