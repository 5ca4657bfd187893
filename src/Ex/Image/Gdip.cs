using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Melvenor.ScanApp.Ex.Image
{
    internal static class NativeMethods
    {
        [StructLayout(LayoutKind.Sequential)]
        public class BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }
    }

    /// <summary>
    /// Writes a device-independent bitmap from memory to a file.
    /// </summary>
    public static class Gdip
    {
        /// <summary>
        /// Saves the DIB whose header and colour table are at bminfo and whose pixels are at pixdat
        /// as a .bmp file: a file header, then the two blocks as they are.
        /// </summary>
        public static bool SaveDIBAs(string path, IntPtr bminfo, IntPtr pixdat)
        {
            try
            {
                var bmi = new NativeMethods.BITMAPINFOHEADER();
                Marshal.PtrToStructure(bminfo, bmi);
                var infoSize = (int)((long)pixdat - (long)bminfo);
                var imageSize = bmi.biSizeImage != 0 ? bmi.biSizeImage
                    : (((bmi.biWidth * bmi.biBitCount + 31) & -32) >> 3) * Math.Abs(bmi.biHeight);
                var bytes = new byte[14 + infoSize + imageSize];
                bytes[0] = (byte)'B';
                bytes[1] = (byte)'M';
                BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 2);
                BitConverter.GetBytes(14 + infoSize).CopyTo(bytes, 10);
                Marshal.Copy(bminfo, bytes, 14, infoSize);
                Marshal.Copy(pixdat, bytes, 14 + infoSize, imageSize);
                File.WriteAllBytes(path, bytes);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Init().WriterErrorLog(ex.ToString());
                return false;
            }
        }
    }
}
