using System;
using System.Drawing;
using System.IO;

namespace Melvenor.ScanApp.Data
{
    /// <summary>
    /// Process-wide folders and names.
    /// </summary>
    public static class StaticData
    {
        /// <summary>Folder of the saved files, ending with a separator</summary>
        public static string ImageFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images") + Path.DirectorySeparatorChar;

        /// <summary>Folder of the raw pages, ending with a separator</summary>
        public static string TempDataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp") + Path.DirectorySeparatorChar;

        public static string ImageFileName;

        public static string ImageFilePath;

        /// <summary>Size of the preview view</summary>
        public static Size Size;

        public static Bitmap _ViewBitmap;

        /// <summary>Pages with fewer pixels than this get the SD and ColorChange steps</summary>
        public static int SMSize = 20000000;
    }
}
