// Stand-in for the camera maker's SphinxLib (a P/Invoke wrapper over its native GigE Vision DLL) and for
// the GigE cameras on the network, which these machines lack. The cameras are the lines of the text file
// named by the environment variable SPHINXLIB_CAMERAS (its format is in README.md), and each one streams
// a generated ramp instead of a picture. Only what src/Program.cs uses is here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

/// <summary>
/// Keeps all camera state in static collections rather than calling native code. GEVDiscovery
/// refills the list of discovered cameras, and GEVInit binds a cam_nr to one of them by IP and
/// registers that cam_nr's error callback. Later calls step a per-camera level up (GEVInitXml,
/// GEVOpenStreamChannel, GEVAcquisitionStart) or down (GEVAcquisitionStop, GEVCloseStreamChannel,
/// GEVClose), and a call made before its level is reached fails with a code from 1 to 4. Each
/// failure is returned and also passed to that cam_nr's registered callback as an ANSI string,
/// which is freed as soon as the callback returns.
/// </summary>
public static class SphinxLib
{
    // The structs are sequential, and their arrays have a fixed size, so that DISCOVERY can be copied
    // through unmanaged memory.
    public struct DEVICE_PARAM
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] manuf;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] model;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] version;
        public UInt32 IP;
        public UInt32 AdapterIP;
        public UInt32 AdapterMask;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public char[] adapter_name;
    }

    public struct DISCOVERY
    {
        public Int32 Count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public DEVICE_PARAM[] param;
    }

    public struct CONNECTION
    {
        public UInt32 AdapterIP;
        public UInt32 AdapterMask;
        public UInt32 IP_CANCam;
        public UInt32 PortCtrl;
        public UInt32 PortData;
        public UInt32 PortMessage;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public char[] adapter_name;
    }

    public struct FEATURE_PARAMETER
    {
        public Int64 Min;
        public Int64 Max;
        public Int64 Inc;
    }

    public struct IMAGE_HEADER
    {
        public Int64 FrameCounter;
        public UInt64 TimeStamp;
        public UInt32 PixelType;
        public UInt32 SizeX;
        public UInt32 SizeY;
        public UInt32 OffsetX;
        public UInt32 OffsetY;
    }

    public delegate void CallbackDiscovery(int s_cnt, DEVICE_PARAM[] dparam);
    public delegate void CallbackError(byte cam_nr, IntPtr error_str, byte detailed_log);

    class Camera
    {
        public DEVICE_PARAM Param;
        public Int64 Width, Height, PixelFormat, PacketMin, PacketMax, PacketInc, LinkMtu, Frames;
        // 0 closed, 1 initialised, 2 XML loaded, 3 stream channel open, 4 acquiring
        public int Level;
        public UInt32 PortData;
        public DateTime Start;
        public Int64 PayloadSize => Width * Height * ((PixelFormat >> 16) & 0xFF) / 8;
    }

    // Codes 1 to 4 tell which level a call needed that the camera has not reached.
    static readonly string[] ErrorText =
    {
        "No error",
        "Camera is not initialised",
        "Camera XML is not loaded",
        "Stream channel is not open",
        "Acquisition is not running",
        "No discovered camera has this IP",
        "Camera IP is outside the subnet of the adapter IP and mask",
        "Port is not the data port of the connection",
        "Unknown feature",
        "No packet size fits the link MTU",
    };

    static readonly List<Camera> discovered = new List<Camera>();
    static readonly Dictionary<byte, Camera> cameras = new Dictionary<byte, Camera>();
    static readonly Dictionary<byte, CallbackError> errorCallbacks = new Dictionary<byte, CallbackError>();

    static UInt32 Address(string text) => BitConverter.ToUInt32(IPAddress.Parse(text).GetAddressBytes(), 0);
    static string Pad(string text, int length) => (text + new string('\0', length)).Substring(0, length);

    static ushort Fail(byte cam_nr, ushort error)
    {
        CallbackError callback;
        if (errorCallbacks.TryGetValue(cam_nr, out callback))
        {
            IntPtr text = Marshal.StringToHGlobalAnsi(ErrorText[error]);
            callback(cam_nr, text, 0);
            Marshal.FreeHGlobal(text);
        }
        return error;
    }

    // Fails with the code of the first level missing unless the camera has reached the given level.
    static ushort Need(byte cam_nr, int level, out Camera camera)
    {
        if (cameras.TryGetValue(cam_nr, out camera) && camera.Level >= level)
            return 0;
        return Fail(cam_nr, (ushort)(camera == null ? 1 : camera.Level + 1));
    }

    // Reaches the given level once the levels below it are reached.
    static ushort Raise(byte cam_nr, int level)
    {
        Camera camera;
        ushort error = Need(cam_nr, level - 1, out camera);
        if (error == 0)
            camera.Level = Math.Max(camera.Level, level);
        return error;
    }

    // Ends the given level, which must be reached.
    static ushort Lower(byte cam_nr, int level)
    {
        Camera camera;
        ushort error = Need(cam_nr, level, out camera);
        if (error == 0)
            camera.Level = level - 1;
        return error;
    }

    // The options of GEVDiscovery, GEVInit and GEVOpenStreamChannel mean nothing to the stand-in.
    public static ushort GEVDiscovery(IntPtr discovery, CallbackDiscovery callback, UInt32 timeout, bool option1, int option2)
    {
        string path = Environment.GetEnvironmentVariable("SPHINXLIB_CAMERAS");
        DISCOVERY result = new DISCOVERY { param = new DEVICE_PARAM[16] };
        discovered.Clear();
        foreach (string line in path == null ? new string[0] : File.ReadAllLines(path))
        {
            if (line.Trim().Length == 0 || line.StartsWith("#") || discovered.Count == result.param.Length)
                continue;
            string[] field = line.Split(';');
            Camera camera = new Camera
            {
                Param = new DEVICE_PARAM
                {
                    manuf = Encoding.ASCII.GetBytes(Pad(field[0], 32)),
                    model = Encoding.ASCII.GetBytes(Pad(field[1], 32)),
                    version = Encoding.ASCII.GetBytes(Pad(field[2], 32)),
                    IP = Address(field[3]),
                    AdapterIP = Address(field[4]),
                    AdapterMask = Address(field[5]),
                    adapter_name = Pad(field[6], 64).ToCharArray(),
                },
                Width = Int64.Parse(field[7]),
                Height = Int64.Parse(field[8]),
                PixelFormat = Convert.ToInt64(field[9], 16),
                PacketMin = Int64.Parse(field[10]),
                PacketMax = Int64.Parse(field[11]),
                PacketInc = Int64.Parse(field[12]),
                LinkMtu = Int64.Parse(field[13]),
            };
            result.param[discovered.Count] = camera.Param;
            discovered.Add(camera);
        }
        for (int percent = 25; percent <= 100; percent += 25)
        {
            Thread.Sleep((int)timeout / 4);
            callback(percent, result.param);
        }
        result.Count = discovered.Count;
        Marshal.StructureToPtr(result, discovery, false);
        return 0;
    }

    public static ushort GEVInit(byte cam_nr, ref CONNECTION connection, CallbackError callback, byte option1, ushort option2)
    {
        errorCallbacks[cam_nr] = callback;
        UInt32 ip = connection.IP_CANCam;
        Camera camera = discovered.Find(c => c.Param.IP == ip);
        if (camera == null)
            return Fail(cam_nr, 5);
        if (((ip ^ connection.AdapterIP) & connection.AdapterMask) != 0)
            return Fail(cam_nr, 6);
        camera.Level = 1;
        camera.PortData = connection.PortData;
        cameras[cam_nr] = camera;
        return 0;
    }

    public static ushort GEVInitXml(byte cam_nr) => Raise(cam_nr, 2);

    public static ushort GEVOpenStreamChannel(byte cam_nr, UInt32 adapterIP, UInt32 port, UInt32 option)
    {
        Camera camera;
        if (cameras.TryGetValue(cam_nr, out camera) && port != camera.PortData)
            return Fail(cam_nr, 7);
        return Raise(cam_nr, 3);
    }

    public static ushort GEVGetFeatureParameter(byte cam_nr, string name, out FEATURE_PARAMETER parameter)
    {
        Camera camera;
        parameter = new FEATURE_PARAMETER();
        ushort error = Need(cam_nr, 2, out camera);
        if (error != 0)
            return error;
        if (name != "GevSCPSPacketSize")
            return Fail(cam_nr, 8);
        parameter.Min = camera.PacketMin;
        parameter.Max = camera.PacketMax;
        parameter.Inc = camera.PacketInc;
        return 0;
    }

    public static ushort GEVGetFeatureInteger(byte cam_nr, string name, out Int64 value)
    {
        Camera camera;
        value = 0;
        ushort error = Need(cam_nr, 2, out camera);
        if (error != 0)
            return error;
        switch (name)
        {
            case "Width": value = camera.Width; break;
            case "Height": value = camera.Height; break;
            case "PixelFormat": value = camera.PixelFormat; break;
            case "PayloadSize": value = camera.PayloadSize; break;
            default: return Fail(cam_nr, 8);
        }
        return 0;
    }

    // Tries min, min + inc, ... up to max and gives the largest size that the link MTU carries.
    public static ushort GEVTestFindMaxPacketSize(byte cam_nr, out ushort size, ushort min, ushort max, ushort inc)
    {
        Camera camera;
        int found = -1;
        size = 0;
        ushort error = Need(cam_nr, 3, out camera);
        if (error != 0)
            return error;
        for (int tried = min; tried <= max && tried <= camera.LinkMtu; tried += inc)
            found = tried;
        if (found < 0)
            return Fail(cam_nr, 9);
        size = (ushort)found;
        return 0;
    }

    public static ushort GEVAcquisitionStart(byte cam_nr, UInt32 mode)
    {
        ushort error = Raise(cam_nr, 4);
        if (error == 0)
            cameras[cam_nr].Start = DateTime.Now;
        return error;
    }

    // Each frame takes 100 ms. Its bytes are a ramp: in an 8-bit format, pixel (x, y) is
    // (x + y + FrameCounter) mod 256.
    public static ushort GEVGetImageBuffer(byte cam_nr, out IMAGE_HEADER header, byte[] buffer)
    {
        Camera camera;
        header = new IMAGE_HEADER();
        ushort error = Need(cam_nr, 4, out camera);
        if (error != 0)
            return error;
        Thread.Sleep(100);
        header.FrameCounter = ++camera.Frames;
        header.TimeStamp = (UInt64)(DateTime.Now - camera.Start).Ticks / 10;
        header.PixelType = (UInt32)camera.PixelFormat;
        header.SizeX = (UInt32)camera.Width;
        header.SizeY = (UInt32)camera.Height;
        Int64 payloadSize = camera.PayloadSize;
        for (int i = 0; i < payloadSize; i++)
            buffer[i] = (byte)(i % camera.Width + i / camera.Width + header.FrameCounter);
        return 0;
    }

    public static ushort GEVAcquisitionStop(byte cam_nr) => Lower(cam_nr, 4);
    public static ushort GEVCloseStreamChannel(byte cam_nr) => Lower(cam_nr, 3);
    public static ushort GEVClose(byte cam_nr) => Lower(cam_nr, 1);

    public static void GetErrorString(byte cam_nr, ushort error, out string text)
    {
        text = ErrorText[error];
    }
}
