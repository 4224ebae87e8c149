using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.CSharp;


/// <summary>
/// This class is just to give the C# a way to see the unmanaged TransformBase definition, which will be used to point to 
/// derived class objects.  C# will still need to delete it though.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 344)]
[CLSCompliant(false)]
[NativeCppClass]
[UnsafeValueType]
public unsafe partial struct TransformBase
{
    private long data;

    /// <summary>
    /// This struct mirrors the one in the c++ TransformBase.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [CLSCompliant(false)]
    [NativeCppClass]
    [UnsafeValueType]
    public unsafe struct RelativeJoystickMove
    {
        private double stepsize;
    }
}
