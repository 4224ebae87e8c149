/*
 * Wraps a native video transformer in a managed, disposable class. The constructor picks one of
 * two native implementations from the isFasett flag and keeps it as a TransformBase pointer. The
 * rendering and settings methods convert their arguments to native form, forward the call through
 * that pointer, and then call GC.KeepAlive(this). Stream events reach managed code by invoking the
 * public handler fields. Dispose or the finalizer deletes the native object in
 * CleanUpUnmanagedResources and nulls the pointer; no forwarding method may be called after that.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Microsoft.CSharp;

namespace Transformer
{
    public partial class Transform : IDisposable
    {
        /// <summary>
        /// This is the only handler checked for null before it is invoked. The two reset handlers
        /// below must be assigned before their events are raised, or the call throws
        /// NullReferenceException.
        /// </summary>
        public OnStreamInfoDelegate OnStreamInfoHandler = null;
        public OnBeginStreamResetDelegate OnBeginStreamResetHandler;
        public OnEndStreamResetDelegate OnEndStreamResetHandler;

        private OnStreamInfoDelegate managed_on_stream_info = null;
        private OnBeginStreamResetDelegate managed_on_begin_stream_reset = null;
        private OnEndStreamResetDelegate managed_on_end_stream_reset = null;

        /// <summary>
        /// The flag is marshalled as one byte. False creates a DewarpTransformer and true a
        /// CustomTransformer; myIsFasett records the choice so later calls know which native type
        /// sits behind the base pointer.
        /// </summary>
        unsafe public Transform([MarshalAs(UnmanagedType.U1)] bool isFasett)
        {
            if (!isFasett)
                myTransformer = (TransformBase*)DewarpTransformer.Create();
            else
                myTransformer = (TransformBase*)CustomTransformer.Create();
            myIsFasett = isFasett;
            myInputBitmap = null;
            myInputBitmapSize = 0;
            myVariant = null;
        }

        /// <summary>
        /// Owned by this object; it points to the DewarpTransformer or CustomTransformer chosen in
        /// the constructor and is deleted once, in CleanUpUnmanagedResources.
        /// </summary>
        private unsafe TransformBase* myTransformer;

        private bool myIsFasett;

        private unsafe byte* myInputBitmap;

        private int myInputBitmapSize;

        private unsafe _variant_t* myVariant;

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization; it
        /// passes false, but the native object is freed the same way.
        /// </summary>
        ~Transform()
        {
            Dispose(false);
        }

        /// <summary>
        /// Passes the render margin to OnStreamInfoHandler and does nothing when no handler is set.
        /// </summary>
        public void OnStreamInfo(long renderMargin)
        {
            if (OnStreamInfoHandler != null)
            {
                OnStreamInfoHandler(renderMargin);
            }
            GC.KeepAlive(this);
        }

        public void OnBeginStreamReset()
        {
            OnBeginStreamResetHandler();
            GC.KeepAlive(this);
        }

        public void OnEndStreamReset()
        {
            OnEndStreamResetHandler();
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The three planes arrive as raw addresses, each with its own width, height and stride.
        /// The caller owns these buffers, and they must stay valid until the call returns.
        /// </summary>
        public unsafe void RenderVideoSample(IntPtr thePlane0, int theWidth0, int theHeight0, int stride0,
                                                    IntPtr thePlane1, int theWidth1, int theHeight1, int stride1,
                                                    IntPtr thePlane2, int theWidth2, int theHeight2, int stride2,
                                                    long theTimeStart, long theTimeEnd, [MarshalAs(UnmanagedType.U1)] bool isYV12,
                                                    [MarshalAs(UnmanagedType.U1)] bool isNewSegment, double speed,
                                                    [MarshalAs(UnmanagedType.U1)] bool doGreyScale)
        {
            byte* plane0 = (byte*)thePlane0.ToPointer();
            byte* plane1 = (byte*)thePlane1.ToPointer();
            byte* plane2 = (byte*)thePlane2.ToPointer();

            myTransformer->RenderVideoSample(plane0, theWidth0, theHeight0, stride0,
                             plane1, theWidth1, theHeight1, stride1,
                             plane2, theWidth2, theHeight2, stride2,
                             theTimeStart, theTimeEnd, isYV12, isNewSegment, speed, doGreyScale);
            // GC.KeepAlive(this) keeps the wrapper reachable until the native call has returned,
            // so the finalizer cannot delete myTransformer while native code is still using it;
            // the other forwarding methods end the same way.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Uses the same plane layout as RenderVideoSample but takes no speed, new-segment or
        /// greyscale arguments.
        /// </summary>
        public unsafe void RenderVideoSampleLive(IntPtr thePlane0, int theWidth0, int theHeight0, int stride0,
                                                            IntPtr thePlane1, int theWidth1, int theHeight1, int stride1,
                                                            IntPtr thePlane2, int theWidth2, int theHeight2, int stride2,
                                                            [MarshalAs(UnmanagedType.U1)] bool isYV12,
                                                            long theTimeStart, long theTimeEnd)
        {
            byte* plane0 = (byte*)thePlane0.ToPointer();
            byte* plane1 = (byte*)thePlane1.ToPointer();
            byte* plane2 = (byte*)thePlane2.ToPointer();

            // The argument order changes here: isYV12 comes before the timestamps in this method's
            // signature but is passed after them to the native method.
            myTransformer->RenderVideoSampleLive(plane0, theWidth0, theHeight0, stride0,
                             plane1, theWidth1, theHeight1, stride1,
                             plane2, theWidth2, theHeight2, stride2, theTimeStart, theTimeEnd, isYV12);
            GC.KeepAlive(this);
        }
        public unsafe void SetJoystickSensitivity(int theSensitivity)
        {
            myTransformer->SetJoystickSensitivity(theSensitivity);
            GC.KeepAlive(this);
        }

        public unsafe void SetVideoPosition(int theWidth, int theHeight)
        {
            myTransformer->SetVideoPosition(theWidth, theHeight);
            GC.KeepAlive(this);
        }

        public unsafe int GetOutputWidth()
        {
            int outputwidth = myTransformer->GetOutputWidth();
            GC.KeepAlive(this);
            return outputwidth;
        }
        public unsafe int GetOutputHeight()
        {
            int outputheight = myTransformer->GetOutputHeight();
            GC.KeepAlive(this);
            return outputheight;
        }

        /// <summary>
        /// Only the custom (fasett) transformer has a horizon calibration; the dewarp transformer has none to reset.
        /// </summary>
        public unsafe void ResetHorizonCalibration()
        {
            // The cast is valid only because myIsFasett is true exactly when the constructor
            // created a CustomTransformer.
            if (myIsFasett)
                ((CustomTransformer*)myTransformer)->ResetHorizonCalibration();
            GC.KeepAlive(this);
        }

        public unsafe void ResetTimestamps()
        {
            myTransformer->ResetTimestamps();
            GC.KeepAlive(this);
        }

        public unsafe void SetOutputFramerate(double theFramerate)
        {
            myTransformer->SetOutputFramerate(theFramerate);
            GC.KeepAlive(this);
        }

        public unsafe void StartAMV()
        {
            myTransformer->StartAMV();
            GC.KeepAlive(this);
        }

        public unsafe void StopAMV()
        {
            myTransformer->StopAMV();
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The caller supplies the buffer address, the image width and height, and the buffer size;
        /// the native result is returned as a one-byte bool.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool GetCurrentImage(IntPtr imagedata, int width, int height, int size)
        {
            byte* imagebytedata = (byte*)imagedata.ToPointer();
            bool retval = myTransformer->GetCurrentImage(imagebytedata, width, height, size);
            GC.KeepAlive(this);
            return retval;
        }

        public unsafe double GetOutputFramerate()
        {
            double outputframerate = myTransformer->GetOutputFramerate();
            GC.KeepAlive(this);
            return outputframerate;
        }

        public unsafe void SetExcludeRect(int left, int top, int right, int bottom)
        {
            myTransformer->SetExcludeRect(left, top, right, bottom);
            GC.KeepAlive(this);
        }

        public unsafe void SetNoExcludeRectScaling([MarshalAs(UnmanagedType.U1)] bool enable)
        {
            myTransformer->SetNoExcludeRectScaling(enable);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Releases the native transformer and its picture; the pointer is nulled so a second call frees nothing twice.
        /// </summary>
        private unsafe void CleanUpUnmanagedResources()
        {
            // Once this runs, myTransformer is null, so forwarding methods such as GetOutputWidth
            // would dereference null if called afterwards.
            if (myTransformer != null)
            {
                TransformBase.Delete(myTransformer);
                myTransformer = null;
            }
        }

        /// <summary>
        /// Both branches run the same cleanup. The disposing flag makes no difference here, and the
        /// native transformer is freed on either path.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose(
            [MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // This expression evaluates to false when being called from the finalizer.
            if (disposing)
            {
                CleanUpUnmanagedResources();
            }
            else
            {
                // The base class finalizer is run by the destructor after this call.
                CleanUpUnmanagedResources();
            }
        }

        /// <summary>
        /// Calling this twice is harmless because the pointer is already null. If Dispose(true)
        /// throws, SuppressFinalize is never reached, and the finalizer tries the cleanup again
        /// later.
        /// </summary>
        public void Dispose()
        {
            // Call the virtual version of dispose (Dispose(true)). The object has
            // been explicitly disposed of, so the parameter is set to true.
            Dispose(true);

            // Prevent the finalizer from running if Dispose has already
            // been called. 
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

    }
}
