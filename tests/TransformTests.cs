/*
 * Drives Transform with a tiny frame: a 2x2 luma plane and 1x1 chroma planes. Each picture is read
 * back through GetCurrentImage and compared byte by byte. Render pins the test arrays and passes
 * the fixed sizes, and Picture copies the picture out and asserts that the copy succeeded. The
 * tests cover the colour conversion for both plane orders, greyscale, scaling with
 * SetVideoPosition, size checks on the copy, frame pacing, the black exclude rectangle, stream
 * event handlers, and disposing twice.
 */
using System;
using System.Linq;
using ToolkitDewarper.Dewarper;
using Transformer;
using Xunit;

namespace Tests
{
    public unsafe class TransformTests
    {
        // A 2x2 luma plane with stride 3 (the third byte of each row is padding) and 1x1 chroma planes.
        private static readonly byte[] Luma = { 100, 50, 7, 150, 200, 7 };
        /// <summary>
        /// 178 - 128 gives a Cb offset of +50, and a Cr of 128 gives an offset of 0.
        /// </summary>
        private static readonly byte[] Cb = { 178 };
        private static readonly byte[] Cr = { 128 };

        // BGRA of the four luma values with Cb +50 and Cr 0 (BT.601).
        private static readonly byte[] Colour =
        {
            189, 83, 100, 255, 139, 33, 50, 255,
            239, 133, 150, 255, 255, 183, 200, 255
        };

        /// <summary>
        /// The second array is passed as the first chroma plane and the third as the second. YV12
        /// callers therefore pass Cr before Cb, which is the V-then-U order. timeEnd is always
        /// timeStart + 1 and the speed is 1.0.
        /// </summary>
        private static void Render(Transform transform, byte[] luma, byte[] plane1, byte[] plane2, bool isYV12,
                                   long timeStart = 0, bool isNewSegment = false, bool doGreyScale = false)
        {
            fixed (byte* plane0 = luma, first = plane1, second = plane2)
            {
                transform.RenderVideoSample((IntPtr)plane0, 2, 2, 3, (IntPtr)first, 1, 1, 1, (IntPtr)second, 1, 1, 1,
                                            timeStart, timeStart + 1, isYV12, isNewSegment, 1.0, doGreyScale);
            }
        }

        private static byte[] Picture(Transform transform, int width, int height)
        {
            byte[] image = new byte[width * height * 4];
            fixed (byte* data = image)
            {
                Assert.True(transform.GetCurrentImage((IntPtr)data, width, height, image.Length));
            }
            return image;
        }

        [Fact]
        public void StandardTransformRendersYV12AndGreyScale()
        {
            using (Transform transform = new Transform(false))
            {
                Render(transform, Luma, Cr, Cb, true);
                Assert.Equal(Colour, Picture(transform, 2, 2));

                // timeStart 1 with a new segment forces a fresh draw. Greyscale drops the chroma,
                // so B, G and R each equal the luma.
                Render(transform, Luma, Cr, Cb, true, 1, true, true);
                Assert.Equal(new byte[] { 100, 100, 100, 255, 50, 50, 50, 255, 150, 150, 150, 255, 200, 200, 200, 255 },
                             Picture(transform, 2, 2));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TransformRendersI420LiveAfterHorizonReset(bool isFasett)
        {
            using (Transform transform = new Transform(isFasett))
            {
                // The calibration reset must not change the picture. The planes go in Cb-then-Cr,
                // the I420 order, and the expected colours are the same as in the YV12 test.
                transform.ResetHorizonCalibration();
                fixed (byte* plane0 = Luma, plane1 = Cb, plane2 = Cr)
                {
                    transform.RenderVideoSampleLive((IntPtr)plane0, 2, 2, 3, (IntPtr)plane1, 1, 1, 1, (IntPtr)plane2, 1, 1, 1,
                                                    false, 0, 1);
                }
                Assert.Equal(Colour, Picture(transform, 2, 2));
            }
        }

        [Fact]
        public void VideoPositionScalesAndGetCurrentImageRefusesMismatches()
        {
            using (Transform transform = new Transform(false))
            {
                // 4 * 2 pixels * 4 bytes = 32 bytes, the size of the picture once the output is
                // set to 4x2.
                byte[] image = new byte[4 * 2 * 4];
                fixed (byte* data = image)
                {
                    // Nothing has been rendered yet, so there is no picture to copy.
                    Assert.False(transform.GetCurrentImage((IntPtr)data, 2, 2, image.Length));
                    // With a 4x2 output and 2x2 source, each source column maps to two output
                    // columns (x * 2 / 4 gives 0, 0, 1, 1). Every luma value therefore appears
                    // twice in a row.
                    transform.SetVideoPosition(4, 2);
                    Render(transform, Luma, Cr, Cb, true, doGreyScale: true);
                    Assert.Equal(4, transform.GetOutputWidth());
                    Assert.Equal(2, transform.GetOutputHeight());
                    Assert.False(transform.GetCurrentImage((IntPtr)data, 2, 2, image.Length));
                    // One byte short of 4 * 2 * 4 is refused.
                    Assert.False(transform.GetCurrentImage((IntPtr)data, 4, 2, image.Length - 1));
                }
                // index % 4 == 0 picks the blue byte of each pixel, which in greyscale equals the
                // luma.
                Assert.Equal(new byte[] { 100, 100, 50, 50, 150, 150, 200, 200 },
                             Picture(transform, 4, 2).Where((value, index) => index % 4 == 0));
            }
        }

        [Fact]
        public void OutputFrameratePacesSamples()
        {
            using (Transform transform = new Transform(false))
            {
                // At 25 frames per second one frame lasts 10,000,000 / 25 = 400,000 ticks of 100
                // ns.
                transform.SetOutputFramerate(25);
                Assert.Equal(25, transform.GetOutputFramerate());
                // Luma 10 everywhere, with the same padding byte 7 as Luma.
                byte[] dark = { 10, 10, 7, 10, 10, 7 };

                Render(transform, dark, Cr, Cb, true, 0, false, true);
                // The frame at 0 set the next due time to 400,000. A sample at 399,999 is
                // therefore dropped, and the top-left blue byte keeps 10.
                Render(transform, Luma, Cr, Cb, true, 399999, false, true);
                Assert.Equal(10, Picture(transform, 2, 2)[0]);

                // A new segment clears the pacing, so 399,999 is drawn and the next due time
                // becomes 799,999.
                Render(transform, Luma, Cr, Cb, true, 399999, true, true);
                Assert.Equal(100, Picture(transform, 2, 2)[0]);

                // 400,000 is before 799,999, so it is dropped.
                Render(transform, dark, Cr, Cb, true, 400000, false, true);
                Assert.Equal(100, Picture(transform, 2, 2)[0]);
                // Clearing the pacing lets 400,000 draw, which sets the next due time to 800,000.
                transform.ResetTimestamps();
                Render(transform, dark, Cr, Cb, true, 400000, false, true);
                Assert.Equal(10, Picture(transform, 2, 2)[0]);

                // 800,000 is not earlier than the due time, so it is drawn.
                Render(transform, Luma, Cr, Cb, true, 800000, false, true);
                Assert.Equal(100, Picture(transform, 2, 2)[0]);
            }
        }

        [Fact]
        public void ExcludeRectIsPaintedBlackScaledOrAsGiven()
        {
            using (Transform transform = new Transform(false))
            {
                transform.SetVideoPosition(4, 4);
                // The rectangle is given in source pixels and is doubled to (0, 0, 2, 2) in the
                // 4x4 output, which blackens output pixels (0, 0) to (1, 1).
                transform.SetExcludeRect(0, 0, 1, 1);
                Render(transform, Luma, Cr, Cb, true, doGreyScale: true);
                byte[] scaled = Picture(transform, 4, 4);
                Assert.Equal(0, scaled[(1 * 4 + 1) * 4]);
                // Row 1, column 2 lies outside the scaled rectangle. It maps to source column 1,
                // which has luma 50.
                Assert.Equal(50, scaled[(1 * 4 + 2) * 4]);

                transform.SetNoExcludeRectScaling(true);
                Render(transform, Luma, Cr, Cb, true, doGreyScale: true);
                byte[] unscaled = Picture(transform, 4, 4);
                // Unscaled, the rectangle covers only output pixel (0, 0). Pixels (0, 1) and (1,
                // 1) keep the source luma 100.
                Assert.Equal(0, unscaled[0]);
                Assert.Equal(100, unscaled[1 * 4]);
                Assert.Equal(100, unscaled[(1 * 4 + 1) * 4]);
            }
        }

        [Fact]
        public void StreamEventsReachTheirHandlers()
        {
            using (Transform transform = new Transform(false))
            {
                string calls = "";
                // Each handler appends to calls, so the final string shows both that every event
                // reached its own handler and the order of the calls.
                transform.OnStreamInfoHandler = margin => calls += "info" + margin;
                transform.OnBeginStreamResetHandler = () => calls += " begin";
                transform.OnEndStreamResetHandler = () => calls += " end";
                transform.OnStreamInfo(5);
                transform.OnBeginStreamReset();
                transform.OnEndStreamReset();
                Assert.Equal("info5 begin end", calls);
            }
        }

        [Fact]
        public void DewarpAndTransformDisposeTwiceFreeOnce()
        {
            // Sends every kind of input, including key 0x41, which the stub's key switch does not
            // handle.
            Dewarp dewarp = new Dewarp();
            dewarp.SetMouseDown(1, 10, 10, 0);
            dewarp.SetMouseMove(20, 15);
            dewarp.SetMouseUp(25, 20);
            dewarp.SetMoveMouseWheel(120, 25, 20, 0);
            dewarp.SetKeyDown(0x25);
            dewarp.SetKeyDown(0x41);
            dewarp.SetJoystickMove(1, -1, 2);
            dewarp.DewarpControl();
            dewarp.SetOverviewMode(true);
            // The second Dispose must not throw. The stub heap throws when a block that is not
            // live is freed, so passing shows that each block is freed only once.
            dewarp.Dispose();
            dewarp.Dispose();

            Transform transform = new Transform(true);
            // Rendering allocates the picture buffer, so Dispose must free that buffer as well as
            // the transformer block.
            Render(transform, Luma, Cr, Cb, true);
            transform.Dispose();
            transform.Dispose();
        }
    }
}
