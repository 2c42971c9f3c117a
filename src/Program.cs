/*
 * Console program that finds GigE cameras through the SphinxLib native calls, lets the user pick
 * one and opens it. It then reads the image size, acquires frames continuously until a key is
 * pressed, and saves the last frame as a grayscale bitmap if it has 8 bits per pixel. Each native
 * call returns a ushort error code, where 0 is success; any other code is turned into text with
 * GetErrorString and printed. Once GEVInit succeeds, a finally block closes the stream channel and
 * the device on every exit path.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace ConsoleDemo
{
    using static SphinxLib;

    class Program
    {
        /// <summary>
        /// Discovery progress callback passed to GEVDiscovery; it prints only the s_cnt value it is
        /// given, as a percentage.
        /// </summary>
        static void CallbackDisc(int s_cnt, [MarshalAs(UnmanagedType.LPArray)] DEVICE_PARAM[] dparam)
        {
            System.Console.WriteLine("Discovery in progress. Please wait. [{0:D} %]", s_cnt);
        }
        /// <summary>
        /// Error callback passed to GEVInit; it reads the native pointer as a null-terminated ANSI
        /// string and prints that text.
        /// </summary>
        static void CallbackErr(byte cam_nr, IntPtr error_str, byte detailed_log)
        {
            System.Console.WriteLine(Marshal.PtrToStringAnsi(error_str));
        }

        /// <summary>
        /// Runs the steps in a fixed order: discovery, device choice, GEVInit, XML init, stream
        /// channel, feature queries, acquisition, then cleanup. Any failure before GEVInit returns
        /// with nothing to release.
        /// </summary>
        static void Main(string[] args)
        {
            DISCOVERY discovery;
            CONNECTION connection;
            string str;
            byte byDeviceNum = 0;
            System.Console.WriteLine("Console Demo");

            /* start Discovery */

            CallbackDiscovery cbDisc = new CallbackDiscovery(CallbackDisc);

            // GEVDiscovery writes into unmanaged memory, so a block the size of DISCOVERY is
            // allocated and then copied into the managed struct. The finally block frees it even
            // if the call or the copy throws.
            IntPtr unmanagedPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(DISCOVERY)));

            try
            {
                GEVDiscovery(unmanagedPointer, cbDisc, 400, false, 0);
                discovery = (DISCOVERY)Marshal.PtrToStructure(unmanagedPointer, typeof(DISCOVERY));
            }finally
            {
                // Release the unmanaged memory
                Marshal.FreeHGlobal(unmanagedPointer);
            }


            // With no device found the program ends here, before any device is opened.
            if (discovery.Count == 0)
            {
                System.Console.WriteLine("No GigE Device found");
                return;
            }

            for (int i = 0; i < discovery.Count; i++)
            {
                System.Console.WriteLine();
                System.Console.WriteLine("GigE Device: {0:D}", i + 1);
                System.Text.ASCIIEncoding ascStr = new System.Text.ASCIIEncoding();
                System.Console.WriteLine(ascStr.GetString(discovery.param[i].manuf));
                System.Console.WriteLine(ascStr.GetString(discovery.param[i].model));
                System.Console.WriteLine(ascStr.GetString(discovery.param[i].version));
                // The address is stored with its first octet in the lowest byte, so it is printed
                // low byte first; for example 0x0100A8C0 prints as 192.168.0.1. The mask on the
                // next line is printed the same way.
                System.Console.WriteLine("IP: " + (discovery.param[i].IP & 0xFF) + "." + ((discovery.param[i].IP >> 8) & 0xFF) + "." + ((discovery.param[i].IP >> 16) & 0xFF) + "." + ((discovery.param[i].IP >> 24) & 0xFF));
                System.Console.WriteLine("Adapter-Mask: " + (discovery.param[i].AdapterMask & 0xFF) + "." + ((discovery.param[i].AdapterMask >> 8) & 0xFF) + "." + ((discovery.param[i].AdapterMask >> 16) & 0xFF) + "." + ((discovery.param[i].AdapterMask >> 24) & 0xFF));
                System.Console.WriteLine();
            }

            // The user is asked to choose only when there is more than one device; with exactly
            // one, it is chosen automatically.
            if (discovery.Count > 1)
            {
                System.Console.Write("Select Device: ");
                String InputBuf;
                InputBuf = System.Console.ReadLine();
                // The device number is 1-based; input that is not a number from 1 to Count ends
                // the program before any camera is opened.
                if (!Byte.TryParse(InputBuf, out byDeviceNum) || byDeviceNum < 1 || byDeviceNum > discovery.Count)
                {
                    System.Console.WriteLine("[ERROR] - Select Device[" + InputBuf + "]");
                    return;
                }
                System.Console.WriteLine("Device: {0:D}", byDeviceNum);
            }
            else
            {
                byDeviceNum = 1;
            }

            /* GEVInit */

            connection.AdapterIP = discovery.param[byDeviceNum - 1].AdapterIP;
            // The connection is filled from the chosen discovery entry (index byDeviceNum - 1),
            // with fixed port numbers for control, data and message traffic.
            connection.AdapterMask = discovery.param[byDeviceNum - 1].AdapterMask;
            connection.IP_CANCam = discovery.param[byDeviceNum - 1].IP;
            connection.PortCtrl = 49149;
            connection.PortData = 49150;
            connection.PortMessage = 49151;
            // The adapter name is copied into a new array of the same length, so connection does
            // not share the array held by discovery.
            connection.adapter_name = new char[discovery.param[byDeviceNum - 1].adapter_name.Length];
            Array.Copy(discovery.param[byDeviceNum - 1].adapter_name, connection.adapter_name, discovery.param[byDeviceNum - 1].adapter_name.Length);
            System.Console.WriteLine(connection.adapter_name);
            // The native side keeps only a pointer to cbErr, so GC.KeepAlive after GEVClose keeps
            // the delegate from being collected while it can still call back.
            CallbackError cbErr = new CallbackError(CallbackErr);
            // On failure the program returns before the try block, so the close calls in the
            // finally block run only after a successful GEVInit.
            ushort wError = GEVInit(byDeviceNum, ref connection, cbErr, 0, 1);
            if (wError != (ushort)0)
            {
                /* Error Handling */
                GetErrorString(byDeviceNum, wError, out str);
                System.Console.WriteLine("[ERROR] - GEVInit[" + str + "]");
                return;
            }

            // Every return inside this block, including a failure of GEVInitXml or
            // GEVOpenStreamChannel, still runs GEVCloseStreamChannel and GEVClose.
            try
            {
                /* GEVInitXml */

                wError = GEVInitXml(byDeviceNum);
                if (wError != (ushort)0)
                {
                    /* Error Handling */
                    GetErrorString(byDeviceNum, wError, out str);
                    System.Console.WriteLine("[ERROR] - GEVInitXml[" + str + "]");
                    return;
                }

                /* GEVOpenStreamChannel */

                wError = GEVOpenStreamChannel(byDeviceNum, connection.AdapterIP, connection.PortData, 0);
                if (wError != (ushort)0)
                {
                    /* Error Handling */
                    GetErrorString(byDeviceNum, wError, out str);
                    System.Console.WriteLine("[ERROR] - GEVOpenStreamChannel[" + str + "]");
                    return;
                }

                /* Query Parameters */
                FEATURE_PARAMETER sParameter;
                Int64 i64;
                ushort maxPacketSize;
                // Reads the range and step of the packet-size feature, which bound the search
                // below.
                wError = GEVGetFeatureParameter(byDeviceNum, "GevSCPSPacketSize", out sParameter);
                if (wError != (ushort)0)
                {
                    GetErrorString(byDeviceNum, wError, out str);
                    System.Console.WriteLine("[ERROR] - GevSCPSPacketSize[" + str + "]");
                    return;
                }
                ushort minValue;
                // A Min or Max of -1 is replaced by 0 and 20000, and a step of 1 by 4. For
                // example, Min -1, Max -1 and Inc 1 give a search from 0 to 20000 in steps of 4.
                if (sParameter.Min == -1)
                    minValue = 0;
                else
                    minValue = (ushort)sParameter.Min;
                if (sParameter.Max == -1)
                    maxPacketSize = 20000;
                else
                    maxPacketSize = (ushort)sParameter.Max;
                ushort inc = (ushort)sParameter.Inc;
                if (inc == 1)
                    inc = 4;
                ushort byMTU;
                // The search result comes back in byMTU and is only printed; this code does not
                // use it again.
                wError = GEVTestFindMaxPacketSize(byDeviceNum, out byMTU, minValue, maxPacketSize, inc);
                if (wError != (ushort)0)
                {
                    GetErrorString(byDeviceNum, wError, out str);
                    System.Console.WriteLine("[ERROR] - GevSCPSPacketSize[" + str + "]");
                    return;
                }
                System.Console.WriteLine("[INFO] - Find maximal packet size: {0:D}", byMTU);

                wError = GEVGetFeatureInteger(byDeviceNum, "Width", out i64);
                if (wError != (ushort)0)
                {
                    /* Error Handling */
                    GetErrorString(byDeviceNum, wError, out str);
                    System.Console.WriteLine("[ERROR] - GEVGetFeatureInteger[" + str + "]");
                    return;
                }
                // Width, Height and PayloadSize are read as Int64 and cast to int for the buffer
                // and bitmap sizes.
                int n32Width = (int)i64;
                wError = GEVGetFeatureInteger(byDeviceNum, "Height", out i64);
                if (wError != (ushort)0)
                {
                    /* Error Handling */
                    GetErrorString(byDeviceNum, wError, out str);
                    System.Console.WriteLine("[ERROR] - GEVGetFeatureInteger[" + str + "]");
                    return;
                }
                int n32Height = (int)i64;
                System.Console.WriteLine("[INFO] - Width: {0:D}", n32Width);
                System.Console.WriteLine("[INFO] - Height: {0:D}", n32Height);

                wError = GEVGetFeatureInteger(byDeviceNum, "PayloadSize", out i64);
                if (wError != (ushort)0)
                {
                    /* Error Handling */
                    GetErrorString(byDeviceNum, wError, out str);
                    System.Console.WriteLine("[ERROR] - GEVGetFeatureInteger[" + str + "]");
                    return;
                }
                int n32PayloadSize = (int)i64;

                // One buffer of PayloadSize bytes is reused for every frame, so after the loop it
                // holds only the most recent frame.
                byte[] byImageBuffer = new byte[n32PayloadSize];

                System.Console.WriteLine("-------------- Start acquisition continuous mode with any key. ------------");
                System.Console.WriteLine("--------------- Cancel acquisition with any key. --------------");
                // Acquisition starts only after the first key press.
                System.Console.ReadKey();

                wError = GEVAcquisitionStart(byDeviceNum, 0);
                if (wError != (ushort)0)
                {
                    /* Error Handling */
                    GetErrorString(byDeviceNum, wError, out str);
                    System.Console.WriteLine("[ERROR] - GEVAcquisitionStart[" + str + "]");
                    return;
                }

                // Zeroing the header leaves defined values in it before the first frame request.
                IMAGE_HEADER sImageHeader = new IMAGE_HEADER();
                sImageHeader.FrameCounter = (long)0;
                sImageHeader.TimeStamp = (ulong)0;
                sImageHeader.PixelType = (UInt32)0;
                sImageHeader.SizeX = (UInt32)0;
                sImageHeader.SizeY = (UInt32)0;
                sImageHeader.OffsetX = (UInt32)0;
                sImageHeader.OffsetY = (UInt32)0;

                // The loop polls without consuming keys. A failed frame request prints its error
                // and the loop goes on, so only a key press ends acquisition.
                while (System.Console.KeyAvailable == false)
                {
                    wError = GEVGetImageBuffer(byDeviceNum, out sImageHeader, byImageBuffer);
                    if (wError != (ushort)0)
                    {
                        GetErrorString(byDeviceNum, wError, out str);
                        System.Console.WriteLine("[ERROR] - GEVGetImageBuffer[" + str + "]");
                        continue;
                    }
                    System.Console.WriteLine("[INFO] - FrameCounter: {0:D}", sImageHeader.FrameCounter);
                }
                /* A key has been pressed; wFrameError holds the result of the last frame request */
                ushort wFrameError = wError;
                // Consumes the key that ended the loop, so the later ReadKey waits for a new key.
                System.Console.ReadKey();

                /* Stop acquisition */
                wError = GEVAcquisitionStop(byDeviceNum);

                if (wError != (ushort)0)
                {
                    /* Error Handling */
                    GetErrorString(byDeviceNum, wError, out str);
                    System.Console.WriteLine("[ERROR] - GEVAcquisitionStop[" + str + "]");
                    return;
                }

                // Frame details are printed and the image is saved only if the last frame request
                // succeeded; otherwise the header and buffer may not hold a complete frame.
                if (wFrameError == (ushort)0)
                {
                    /* Report Frame Parameter */
                    System.Console.WriteLine("[INFO] - FrameCounter: {0:D}", sImageHeader.FrameCounter);
                    System.Console.WriteLine("[INFO] - TimeStamp: {0:D}", sImageHeader.TimeStamp);
                    System.Console.WriteLine("[INFO] - PixelType: {0:D}", sImageHeader.PixelType);
                    System.Console.WriteLine("[INFO] - SizeX: {0:D}", sImageHeader.SizeX);
                    System.Console.WriteLine("[INFO] - SizeY: {0:D}", sImageHeader.SizeY);
                    System.Console.WriteLine("[INFO] - OffsetX: {0:D}", sImageHeader.OffsetX);
                    System.Console.WriteLine("[INFO] - OffsetY: {0:D}", sImageHeader.OffsetY);

                    wError = GEVGetFeatureInteger(byDeviceNum, "PixelFormat", out i64);
                    if (wError != (ushort)0)
                    {
                        /* Error Handling */
                        GetErrorString(byDeviceNum, wError, out str);
                        System.Console.WriteLine("[ERROR] - GEVGetFeatureInteger[" + str + "]");
                        return;
                    }
                    int n32PixelFormat = (int)i64;
                    // Bits 16-23 of the pixel-format value are the bit count, so only formats
                    // whose bit count is 8, such as 0x01080001, are saved.
                    if (((n32PixelFormat & 0x00FF0000) >> 16) == 8)
                    {
                        // Create new Bitmap object
                        Bitmap picture = new Bitmap(n32Width, n32Height, PixelFormat.Format8bppIndexed);
                        // Create grayscale color table
                        ColorPalette palette = picture.Palette;
                        // Entry i becomes gray level i, so pixel value 0 shows black and 255
                        // white. Palette returns a copy, so the edited palette must be assigned
                        // back to take effect.
                        for (Int32 i = 0; i < palette.Entries.Length; i++)
                        {
                            palette.Entries[i] = Color.FromArgb(i, i, i);
                        }
                        // Set the palette
                        picture.Palette = palette;

                        // The copy below reads Width × Height bytes from the buffer; if
                        // PayloadSize is smaller than that, Marshal.Copy throws.
                        BitmapData bitmapData = picture.LockBits(new Rectangle(Point.Empty, picture.Size), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
                        // The bitmap's rows are Stride bytes apart, rounded up to 4, so the frame is
                        // copied row by row, Width bytes to each row.
                        for (int y = 0; y < n32Height; y++)
                            System.Runtime.InteropServices.Marshal.Copy(byImageBuffer, y * n32Width, bitmapData.Scan0 + y * bitmapData.Stride, n32Width);
                        // The bits must be unlocked before Save, since the bitmap is still locked
                        // until then.
                        picture.UnlockBits(bitmapData);
                        System.Console.WriteLine("[INFO] - Save image...");
                        // The file is written to the current working directory, replacing any
                        // existing image.bmp.
                        picture.Save("image.bmp");
                    }
                    System.Console.WriteLine("----------------- End with any key... -------------------------");
                    System.Console.ReadKey();
                }
            }
            finally
            {
                /**************************/
                /* BEENDEN DER INITIALISIERUNG   */
                /**************************/
                wError = GEVCloseStreamChannel(byDeviceNum);
                // Errors during cleanup are printed but do not stop the next step, so GEVClose is
                // still attempted after a failed channel close.
                if (wError != (ushort)0)
                {
                    /* Error Handling */
                    GetErrorString(byDeviceNum, wError, out str);
                    System.Console.WriteLine("[ERROR] - GEVCloseStreamChannel[" + str + "]");
                }
                // GEVClose runs after the stream channel has been closed, and after it the device
                // number is no longer used.
                wError = GEVClose(byDeviceNum);
                if (wError != (ushort)0)
                {
                    /* Error Handling */
                    GetErrorString(byDeviceNum, wError, out str);
                    System.Console.WriteLine("[ERROR] - GEVClose[" + str + "]");
                }
                GC.KeepAlive(cbErr);
            }
        }
    }
}
