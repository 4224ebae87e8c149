// Stand-in for the native renderer that dewarped the video and drew it on the graphics card
// (TransformBase and its two kinds, DewarpTransformer and CustomTransformer). It draws no lens
// geometry: it converts the 4:2:0 planar input to a 32-bit BGRA picture at the output size, nearest
// sample, and keeps the lens settings it is given. Every field lies in TransformBase's 344 bytes.
using System;

public unsafe partial struct TransformBase
{
    /// <summary>
    /// Each transformer is one zeroed block from New, sized for the caller's struct, and Delete
    /// frees its picture and then the block with the size recorded at creation. RenderVideoSample
    /// skips a frame whose start time falls before the due time set by the last drawn frame,
    /// timeStart + 10000000 × speed / outputFramerate; a new segment or ResetTimestamps restarts
    /// this pacing, and a framerate of zero or less draws every frame. Draw reallocates the picture
    /// when the output size changes and zeroes the colour bytes inside the exclusion rectangle,
    /// scaling it from the first plane's size to the output size unless scaling is off.
    /// GetCurrentImage copies the picture out only on an exact size match.
    /// </summary>
    private ulong blockSize;
    private byte* picture;
    private int pictureWidth, pictureHeight, videoWidth, videoHeight, joystickSensitivity;
    private int excludeLeft, excludeTop, excludeRight, excludeBottom;
    private bool noExcludeRectScaling, amvRunning, pacing;
    internal bool horizonCalibrationReset;
    private double outputFramerate;
    private long dueTime;

    internal static TransformBase* New(int size)
    {
        TransformBase* transformer = (TransformBase*)Module1.@new((ulong)size);
        *transformer = default(TransformBase);
        transformer->blockSize = (ulong)size;
        return transformer;
    }

    /// <summary>
    /// The virtual deleting destructor: frees the picture, then the block with its allocated size.
    /// </summary>
    internal static void Delete(TransformBase* transformer)
    {
        if (transformer->picture != null)
        {
            Module1.FreeBuffer(transformer->picture);
        }
        Module1.delete(transformer, transformer->blockSize);
    }

    internal void RenderVideoSample(byte* plane0, int width0, int height0, int stride0,
                                    byte* plane1, int width1, int height1, int stride1,
                                    byte* plane2, int width2, int height2, int stride2,
                                    long timeStart, long timeEnd, bool isYV12, bool isNewSegment, double speed, bool doGreyScale)
    {
        if (isNewSegment)
        {
            pacing = false;
        }
        if (outputFramerate > 0)
        {
            if (pacing && timeStart < dueTime)
            {
                return;
            }
            pacing = true;
            dueTime = timeStart + (long)(10000000 * speed / outputFramerate);
        }
        Draw(plane0, width0, height0, stride0, plane1, width1, height1, stride1,
             plane2, width2, height2, stride2, isYV12, doGreyScale);
    }

    internal void RenderVideoSampleLive(byte* plane0, int width0, int height0, int stride0,
                                        byte* plane1, int width1, int height1, int stride1,
                                        byte* plane2, int width2, int height2, int stride2,
                                        long timeStart, long timeEnd, bool isYV12)
    {
        Draw(plane0, width0, height0, stride0, plane1, width1, height1, stride1,
             plane2, width2, height2, stride2, isYV12, false);
    }

    private void Draw(byte* plane0, int width0, int height0, int stride0,
                      byte* plane1, int width1, int height1, int stride1,
                      byte* plane2, int width2, int height2, int stride2, bool isYV12, bool doGreyScale)
    {
        int width = videoWidth > 0 ? videoWidth : width0;
        int height = videoHeight > 0 ? videoHeight : height0;
        if (picture == null || width != pictureWidth || height != pictureHeight)
        {
            if (picture != null)
            {
                Module1.FreeBuffer(picture);
            }
            picture = (byte*)Module1.@new((ulong)(width * height * 4));
            pictureWidth = width;
            pictureHeight = height;
        }
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int sourceX = x * width0 / width, sourceY = y * height0 / height;
                double luma = plane0[sourceY * stride0 + sourceX];
                double first = plane1[sourceY * height1 / height0 * stride1 + sourceX * width1 / width0] - 128;
                double second = plane2[sourceY * height2 / height0 * stride2 + sourceX * width2 / width0] - 128;
                double cb = isYV12 ? second : first, cr = isYV12 ? first : second;
                if (doGreyScale)
                {
                    cb = cr = 0;
                }
                byte* pixel = picture + (y * width + x) * 4;
                pixel[0] = Clamp(luma + 1.772 * cb);
                pixel[1] = Clamp(luma - 0.344136 * cb - 0.714136 * cr);
                pixel[2] = Clamp(luma + 1.402 * cr);
                pixel[3] = 255;
            }
        }
        int left = excludeLeft, top = excludeTop, right = excludeRight, bottom = excludeBottom;
        if (!noExcludeRectScaling)
        {
            left = left * width / width0;
            right = right * width / width0;
            top = top * height / height0;
            bottom = bottom * height / height0;
        }
        for (int y = Math.Max(0, top); y < Math.Min(height, bottom); y++)
        {
            for (int x = Math.Max(0, left); x < Math.Min(width, right); x++)
            {
                byte* pixel = picture + (y * width + x) * 4;
                pixel[0] = pixel[1] = pixel[2] = 0;
            }
        }
    }

    private static byte Clamp(double value)
    {
        return (byte)Math.Max(0, Math.Min(255, Math.Round(value)));
    }

    internal bool GetCurrentImage(byte* imageData, int width, int height, int size)
    {
        if (picture == null || width != pictureWidth || height != pictureHeight || size < width * height * 4)
        {
            return false;
        }
        Buffer.MemoryCopy(picture, imageData, size, width * height * 4);
        return true;
    }

    internal void SetVideoPosition(int width, int height)
    {
        videoWidth = width;
        videoHeight = height;
    }

    internal int GetOutputWidth()
    {
        return videoWidth > 0 ? videoWidth : pictureWidth;
    }

    internal int GetOutputHeight()
    {
        return videoHeight > 0 ? videoHeight : pictureHeight;
    }

    internal void SetExcludeRect(int left, int top, int right, int bottom)
    {
        excludeLeft = left;
        excludeTop = top;
        excludeRight = right;
        excludeBottom = bottom;
    }

    internal void SetNoExcludeRectScaling(bool enable)
    {
        noExcludeRectScaling = enable;
    }

    internal void SetOutputFramerate(double framerate)
    {
        outputFramerate = framerate;
    }

    internal double GetOutputFramerate()
    {
        return outputFramerate;
    }

    internal void ResetTimestamps()
    {
        pacing = false;
    }

    internal void SetJoystickSensitivity(int sensitivity)
    {
        joystickSensitivity = sensitivity;
    }

    internal void StartAMV()
    {
        amvRunning = true;
    }

    internal void StopAMV()
    {
        amvRunning = false;
    }
}

internal unsafe partial struct DewarpTransformer
{
    internal static DewarpTransformer* Create()
    {
        return (DewarpTransformer*)TransformBase.New(sizeof(DewarpTransformer));
    }
}

internal unsafe partial struct CustomTransformer
{
    internal static CustomTransformer* Create()
    {
        return (CustomTransformer*)TransformBase.New(sizeof(CustomTransformer));
    }

    internal void ResetHorizonCalibration()
    {
        fixed (CustomTransformer* self = &this)
        {
            ((TransformBase*)self)->horizonCalibrationReset = true;
        }
    }
}
