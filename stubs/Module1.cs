// Stand-in for the native half of the mixed-mode assembly that cannot be had here: the C++ runtime's
// heap (new, sized delete, free), OLE's VariantClear with its VARIANT, _com_issue_error, and the
// native input loop (DewarpLoop) that steered the dewarped view. Written in C# over unmanaged memory.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ToolkitDewarper.Dewarper;

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct tagVARIANT
{
    internal ushort vt;
}

internal static unsafe class Module1
{
    private static readonly Dictionary<IntPtr, ulong> liveBlocks = new Dictionary<IntPtr, ulong>();

    internal static void* @new(ulong size)
    {
        IntPtr block = Marshal.AllocHGlobal((IntPtr)(long)size);
        lock (liveBlocks)
        {
            liveBlocks.Add(block, size);
        }
        return block.ToPointer();
    }

    internal static void delete(void* block, ulong size)
    {
        Free(block, size);
    }

    internal static void FreeBuffer(void* block)
    {
        Free(block, null);
    }

    /// <summary>
    /// Stops like a debug heap on a block that is not live or is given back with another size.
    /// </summary>
    private static void Free(void* block, ulong? size)
    {
        IntPtr key = (IntPtr)block;
        lock (liveBlocks)
        {
            ulong liveSize;
            if (!liveBlocks.TryGetValue(key, out liveSize) || (size.HasValue && size.Value != liveSize))
            {
                throw new InvalidOperationException("Heap check failed: the block is not live or its size differs.");
            }
            liveBlocks.Remove(key);
        }
        Marshal.FreeHGlobal(key);
    }

    /// <summary>
    /// Only sets vt to 0, which is VT_EMPTY. OLE's VariantClear also releases any string, interface
    /// or array the variant holds, and can return an error code.
    /// </summary>
    internal static int VariantClear(tagVARIANT* variant)
    {
        variant->vt = 0;
        return 0;
    }

    /// <summary>
    /// Throws a COMException that carries the HRESULT and no message, where the C++ runtime's
    /// _com_issue_error throws a _com_error.
    /// </summary>
    internal static void _com_issue_error(int hresult)
    {
        throw new COMException(null, hresult);
    }

    internal static DewarpLoop* ConstructDewarpLoop(DewarpLoop* loop)
    {
        *loop = default(DewarpLoop);
        return loop;
    }

    internal static void DestructDewarpLoop(DewarpLoop* loop)
    {
    }

    internal static void DewarpControl(DewarpLoop* loop)
    {
        loop->pan += loop->panSpeed;
        loop->tilt += loop->tiltSpeed;
        loop->zoom += loop->zoomSpeed;
    }

    internal static void SetJoystickMove(DewarpLoop* loop, int x, int y, int z)
    {
        loop->panSpeed = x;
        loop->tiltSpeed = y;
        loop->zoomSpeed = z;
    }

    internal static void SetKeyDown(DewarpLoop* loop, int key)
    {
        switch (key)
        {
            case 0x25:
                loop->pan--;
                break;
            case 0x26:
                loop->tilt--;
                break;
            case 0x27:
                loop->pan++;
                break;
            case 0x28:
                loop->tilt++;
                break;
        }
    }

    internal static void SetMouseDown(DewarpLoop* loop, int wheel, int x, int y)
    {
        loop->grabbed = true;
        loop->grabX = x;
        loop->grabY = y;
    }

    internal static void SetMouseMove(DewarpLoop* loop, int x, int y)
    {
        if (loop->grabbed)
        {
            loop->pan += x - loop->grabX;
            loop->tilt += y - loop->grabY;
            loop->grabX = x;
            loop->grabY = y;
        }
    }

    internal static void SetMouseUp(DewarpLoop* loop, int x, int y)
    {
        SetMouseMove(loop, x, y);
        loop->grabbed = false;
    }

    internal static void SetMoveMouseWheel(DewarpLoop* loop, int wheel, int x, int y)
    {
        loop->zoom += wheel;
    }

    internal static void SetOverviewMode(DewarpLoop* loop, bool overview)
    {
        loop->overview = overview;
    }
}

namespace ToolkitDewarper.Dewarper
{
    public partial struct DewarpLoop
    {
        internal int pan, tilt, zoom, panSpeed, tiltSpeed, zoomSpeed, grabX, grabY;
        internal bool grabbed, overview;
    }
}
