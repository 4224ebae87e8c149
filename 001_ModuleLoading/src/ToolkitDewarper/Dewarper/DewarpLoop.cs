/*
 * Opaque 344-byte value type matching the native dewarp loop; Dewarp allocates and frees blocks of
 * exactly this size.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ToolkitDewarper.Dewarper
{
    [CLSCompliant(false)]
    [StructLayout(LayoutKind.Sequential, Size = 344)]
    [NativeCppClass]
    [UnsafeValueType]
    public partial struct DewarpLoop
    {
        private long data;
    }
}
