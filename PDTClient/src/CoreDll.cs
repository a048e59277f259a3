using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PDTClient.CoreDll
{
    /// <summary>
    /// The terminal's identity, as the system library reports it.
    /// </summary>
    public static class Management
    {
        // CTL_CODE(FILE_DEVICE_HAL, 21, METHOD_BUFFERED, FILE_ANY_ACCESS)
        private const int IOCTL_HAL_GET_DEVICEID = 0x01010054;

        [DllImport("coredll.dll", EntryPoint = "KernelIoControl")]
        private static extern bool KernelIoControl(int dwIoControlCode, IntPtr lpInBuf, int nInBufSize, byte[] lpOutBuf, int nOutBufSize, out int lpBytesReturned);

        /// <summary>
        /// DEVICE_ID holds its size, then offset and length of the preset id and of the platform
        /// id; the two are shown in hex as "preset-platform".
        /// </summary>
        public static string GetDeviceID()
        {
            byte[] DeviceID = new byte[256];
            int Returned;
            BitConverter.GetBytes(DeviceID.Length).CopyTo(DeviceID, 0);
            if (!KernelIoControl(IOCTL_HAL_GET_DEVICEID, IntPtr.Zero, 0, DeviceID, DeviceID.Length, out Returned))
                return string.Empty;
            return BitConverter.ToString(DeviceID, BitConverter.ToInt32(DeviceID, 4), BitConverter.ToInt32(DeviceID, 8)).Replace("-", "") + "-" +
                BitConverter.ToString(DeviceID, BitConverter.ToInt32(DeviceID, 12), BitConverter.ToInt32(DeviceID, 16)).Replace("-", "");
        }
    }

    /// <summary>
    /// SYSTEM_POWER_STATUS_EX2 is 56 bytes; only the battery level, its third byte, is read.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 56)]
    public struct PowerState
    {
        // 0-100, or 255 when the level is unknown.
        [FieldOffset(2)]
        public byte BatteryLifePercent;
    }

    public class Power
    {
        [DllImport("coredll.dll", EntryPoint = "GetSystemPowerStatusEx2")]
        private static extern int GetSystemPowerStatusEx2(ref PowerState pSystemPowerStatusEx2, int dwLen, bool fUpdate);

        /// <summary>
        /// Asks the system afresh on every read.
        /// </summary>
        public PowerState State
        {
            get
            {
                PowerState State = new PowerState();
                GetSystemPowerStatusEx2(ref State, Marshal.SizeOf(State), true);
                return State;
            }
        }

        public void Close()
        {
            // Power keeps no handle: each State is a fresh query, so there is nothing to release.
        }
    }

    public static class GraphicsEx
    {
        /// <summary>
        /// Draws the bitmap at X,Y with a constant opacity, 0 transparent to 255 opaque.
        /// </summary>
        public static void DrawImage(Graphics Graphics, Bitmap Bitmap, byte Alpha, int X, int Y)
        {
            ColorMatrix Matrix = new ColorMatrix();
            Matrix.Matrix33 = Alpha / 255f;
            using (ImageAttributes Attributes = new ImageAttributes())
            {
                Attributes.SetColorMatrix(Matrix);
                Graphics.DrawImage(Bitmap, new Rectangle(X, Y, Bitmap.Width, Bitmap.Height), 0, 0, Bitmap.Width, Bitmap.Height, GraphicsUnit.Pixel, Attributes);
            }
        }
    }
}
