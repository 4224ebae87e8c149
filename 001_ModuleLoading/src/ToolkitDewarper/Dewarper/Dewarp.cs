/*
 * Wraps one native dewarp loop for managed callers. The constructor allocates a 344-byte native
 * block and builds the loop inside it. Each input method then passes its arguments, along with
 * that loop pointer, to Module1. Disposal also frees an input bitmap buffer and a COM variant when
 * they are non-null. It nulls every pointer it frees, so the loop must not be used after Dispose.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace ToolkitDewarper.Dewarper
{
    public unsafe class Dewarp : IDisposable
    {
        /// <summary>
        /// Owned native loop; null after disposal, or from the start if the allocator returned
        /// null.
        /// </summary>
        private DewarpLoop* loop;
        private byte* myInputBitmap;
        private int myInputBitmapSize;
        private _variant_t* myVariant;

        public Dewarp()
        {
            // This size equals DewarpLoop's 344-byte layout and must match the size later passed
            // to delete.
            DewarpLoop* memory = (DewarpLoop*) Module1.@new(344ul);
            DewarpLoop* created = null;
            bool constructed = false;
            try
            {
                if (memory != null)
                {
                    created = Module1.ConstructDewarpLoop(memory);
                }
                // The flag is set only after construction returns, so an exception from
                // ConstructDewarpLoop leaves it false.
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    // Frees the raw block when construction threw, so the allocation does not
                    // leak.
                    Module1.delete(memory, 344ul);
                }
            }
            this.loop = created;
            this.myInputBitmap = null;
            this.myInputBitmapSize = 0;
            this.myVariant = null;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Releases the same native resources whether or not disposing is true.
            this.ReleaseNativeResources();
        }

        /// <summary>
        /// Frees in order: bitmap, variant, loop. Each pointer is nulled after release, so a
        /// repeated call skips it.
        /// </summary>
        private void ReleaseNativeResources()
        {
            if (this.myInputBitmap != null)
            {
                Module1.FreeBuffer(this.myInputBitmap);
                this.myInputBitmap = null;
                this.myInputBitmapSize = 0;
            }
            if (this.myVariant != null)
            {
                int hresult = Module1.VariantClear((tagVARIANT*) this.myVariant);
                // A negative HRESULT signals failure and goes to _com_issue_error before the
                // pointer is cleared.
                if (hresult < 0)
                {
                    Module1._com_issue_error(hresult);
                }
                this.myVariant = null;
            }
            if (this.loop != null)
            {
                // Runs the loop's destructor first, then frees the block with the same 344-byte
                // size used at allocation.
                Module1.DestructDewarpLoop(this.loop);
                Module1.delete(this.loop, 344ul);
                this.loop = null;
            }
        }

        public void DewarpControl()
        {
            Module1.DewarpControl(this.loop);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Release(IntPtr plane0)
        {
            // Frees a caller-supplied buffer through the same FreeBuffer routine used for the
            // input bitmap.
            Module1.FreeBuffer(plane0.ToPointer());
        }

        public void SetJoystickMove(int x, int y, int z)
        {
            Module1.SetJoystickMove(this.loop, x, y, z);
        }

        public void SetKeyDown(int key)
        {
            Module1.SetKeyDown(this.loop, key);
        }

        public void SetMouseDown(int theWheel, int x, int y, int ofz)
        {
            Module1.SetMouseDown(this.loop, theWheel, x, y);
        }

        public void SetMouseMove(int x, int y)
        {
            Module1.SetMouseMove(this.loop, x, y);
        }

        public void SetMouseUp(int x, int y)
        {
            Module1.SetMouseUp(this.loop, x, y);
        }

        public void SetMoveMouseWheel(int theWheel, int x, int y, int ofz)
        {
            Module1.SetMoveMouseWheel(this.loop, theWheel, x, y);
        }

        public void SetOverviewMode([MarshalAs(UnmanagedType.U1)] bool overview)
        {
            Module1.SetOverviewMode(this.loop, overview);
        }
    }
}
