/*
 * Reads one raw YV12 frame whose size comes from the command line and checks that it is long
 * enough. It writes logging settings to the registry and starts the log, then renders the frame
 * through Transform at the requested output size. The result is copied into a 32-bit bitmap and
 * saved as PNG. Last, it feeds a Dewarp a mouse drag, a wheel turn and one DewarpControl call. It
 * returns 1 on bad arguments or on an unreadable or short frame, and 0 otherwise.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Telvonex.Logging;
using ToolkitDewarper.Dewarper;
using Transformer;

namespace Example
{
    /// <summary>
    /// Renders one raw YV12 frame to a PNG with Transform, drives a Dewarp and logs each step.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int width, height, outputWidth, outputHeight;
            // Needs at least six arguments, with an optional seventh, and four positive integers.
            // A zero or negative size, or text such as 640px, prints the usage line and returns 1.
            if (args.Length < 6 || !int.TryParse(args[1], out width) || !int.TryParse(args[2], out height)
                || !int.TryParse(args[3], out outputWidth) || !int.TryParse(args[4], out outputHeight)
                || width <= 0 || height <= 0 || outputWidth <= 0 || outputHeight <= 0)
            {
                Console.WriteLine("usage: Example.exe frame.yv12 width height outputWidth outputHeight picture.png [fasett]");
                return 1;
            }
            // Made absolute so that GetDirectoryName yields a folder even for a bare file name,
            // which puts example.log beside the picture.
            string output = Path.GetFullPath(args[5]);
            string logPath = Path.Combine(Path.GetDirectoryName(output), "example.log");

            byte[] frame;
            try
            {
                frame = File.ReadAllBytes(args[0]);
            }
            catch (Exception e)
            {
                Console.WriteLine("cannot read " + args[0] + ": " + e.Message);
                return 1;
            }
            // Each chroma plane is half size, rounded up, so a 5x3 frame has 3x2 chroma planes. A
            // 640x480 frame needs 307200 + 2 * 76800 = 460800 bytes. Longer files are accepted and
            // their extra bytes are ignored.
            int chromaWidth = (width + 1) / 2, chromaHeight = (height + 1) / 2;
            int lumaSize = width * height, chromaSize = chromaWidth * chromaHeight;
            if (frame.Length < lumaSize + 2 * chromaSize)
            {
                Console.WriteLine(args[0] + " is shorter than one " + width + "x" + height + " frame");
                return 1;
            }

            // The settings an installer would write.
            using (RegistryKey settings = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Telvonex Communications\Example"))
            {
                // These values are written before Log.Init reads them. The tests show that Init
                // fails when one of them is missing or has the wrong type.
                settings.SetValue("logPath", logPath);
                settings.SetValue("FileSizeKB", 1024);
                settings.SetValue("NbrFiles", 2);
                settings.SetValue("DBGFile", 2);
                settings.SetValue("DBGView", 2);
            }
            // The second argument names the key under Telvonex Communications that was just
            // written.
            Log.Init("Example", "Example");
            Log.Info("Read {0} bytes from {1}", frame.Length, args[0]);

            // Only an exact seventh argument of fasett selects that Transform kind. Anything else
            // gives the standard one.
            bool isFasett = args.Length > 6 && args[6] == "fasett";
            // Pinned so that the plane addresses handed to RenderVideoSample cannot move while it
            // runs. The pin is released right after that call.
            GCHandle pinned = GCHandle.Alloc(frame, GCHandleType.Pinned);
            using (Transform transform = new Transform(isFasett))
            using (Bitmap picture = new Bitmap(outputWidth, outputHeight, PixelFormat.Format32bppArgb))
            {
                IntPtr luma = pinned.AddrOfPinnedObject();
                // Set before rendering so that the picture is drawn at the output size.
                // GetCurrentImage below succeeds only when asked for the size the picture was
                // drawn at.
                transform.SetVideoPosition(outputWidth, outputHeight);
                // YV12 stores Y, then V, then U, with each plane packed so that its stride equals
                // its width. The V plane starts at lumaSize and the U plane at lumaSize +
                // chromaSize. The flags mark the planes as YV12 and the sample as a new segment,
                // at speed 1.0 and in colour.
                transform.RenderVideoSample(luma, width, height, width,
                                            IntPtr.Add(luma, lumaSize), chromaWidth, chromaHeight, chromaWidth,
                                            IntPtr.Add(luma, lumaSize + chromaSize), chromaWidth, chromaHeight, chromaWidth,
                                            0, 0, true, true, 1.0, false);
                pinned.Free();
                Log.Info("Rendered the frame at {0}x{1} (fasett: {2})", transform.GetOutputWidth(), transform.GetOutputHeight(), isFasett);

                // Format32bppArgb rows are width * 4 bytes, so Stride * outputHeight equals the
                // width * height * 4 bytes that GetCurrentImage copies. The bytes arrive in the
                // blue, green, red, alpha order that this format keeps in memory.
                BitmapData data = picture.LockBits(new Rectangle(0, 0, outputWidth, outputHeight), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                // On a size mismatch nothing is copied and the bitmap is still saved without the
                // frame; taken records which of the two happened.
                bool taken = transform.GetCurrentImage(data.Scan0, outputWidth, outputHeight, data.Stride * outputHeight);
                picture.UnlockBits(data);
                picture.Save(output, ImageFormat.Png);
                Log.Info("Saved the picture to {0} (taken: {1})", output, taken);
            }

            using (Dewarp dewarp = new Dewarp())
            {
                // The drag runs from (10, 10) to (30, 20), followed by a wheel turn of 120.
                // Nothing is read back from the Dewarp; only the log line records the calls.
                dewarp.SetMouseDown(1, 10, 10, 0);
                dewarp.SetMouseMove(30, 20);
                dewarp.SetMouseUp(30, 20);
                dewarp.SetMoveMouseWheel(120, 30, 20, 0);
                dewarp.DewarpControl();
                Log.Info("Drove the dewarp view with a drag, a wheel turn and DewarpControl");
            }

            Console.WriteLine("picture: " + output);
            Console.WriteLine("log: " + logPath);
            return 0;
        }
    }
}
