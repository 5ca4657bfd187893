using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Melvenor.ScanApp.Ex.Image
{
    /// <summary>
    /// Adjusts, converts, resizes and saves the scanned pages and builds PDF files of them.
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>
        /// The running combined PDF of a continuous flatbed scan.
        /// </summary>
        public static string tmpPdfFile = string.Empty;

        /// <summary>
        /// Brightness: degree is added to R, G and B.
        /// </summary>
        public static Bitmap KiLighten(Bitmap b, int degree)
        {
            return degree == 0 ? b : MapLevels(b, i => i + degree);
        }

        /// <summary>
        /// Contrast around mid-grey, degree from -100 to 100.
        /// </summary>
        public static Bitmap KiContrast(Bitmap b, int degree)
        {
            var c = Math.Pow((100.0 + degree) / 100.0, 2);
            return degree == 0 ? b : MapLevels(b, i => ((i / 255.0 - 0.5) * c + 0.5) * 255.0);
        }

        /// <summary>
        /// Gamma correction; 1.0 leaves the page as it is.
        /// </summary>
        public static Bitmap KiGamma(Bitmap b, float gamma)
        {
            return gamma == 1.0f ? b : MapLevels(b, i => 255.0 * Math.Pow(i / 255.0, 1.0 / gamma));
        }

        /// <summary>
        /// Sharpening of the given strength: each channel moves away from the mean of its four neighbours.
        /// </summary>
        public static Bitmap GetPGD(Bitmap b, float degree, string tempFolder)
        {
            if (degree == 0)
            {
                return b;
            }
            return Edit24(b, (bytes, stride) =>
            {
                var src = (byte[])bytes.Clone();
                for (var y = 1; y < b.Height - 1; y++)
                {
                    for (var i = y * stride + 3; i < y * stride + (b.Width - 1) * 3; i++)
                    {
                        var mean = (src[i - 3] + src[i + 3] + src[i - stride] + src[i + stride]) / 4.0;
                        bytes[i] = Clamp(src[i] + degree * (src[i] - mean));
                    }
                }
            });
        }

        /// <summary>
        /// Colour saturation scaled by 1 + degree.
        /// </summary>
        public static Bitmap ToYSXZ(Bitmap b, float degree)
        {
            if (degree == 0)
            {
                return b;
            }
            return Edit24(b, (bytes, stride) =>
            {
                for (var y = 0; y < b.Height; y++)
                {
                    for (var p = y * stride; p < y * stride + b.Width * 3; p += 3)
                    {
                        var grey = Grey(bytes, p);
                        for (var i = p; i < p + 3; i++)
                        {
                            bytes[i] = Clamp(grey + (bytes[i] - grey) * (1 + degree));
                        }
                    }
                }
            });
        }

        /// <summary>
        /// A new 8-bit grey bitmap of the same size and resolution.
        /// </summary>
        public static Bitmap RGB2Gray(Bitmap b)
        {
            return ToIndexed(b, PixelFormat.Format8bppIndexed, (bytes, row, x, grey) => bytes[row + x] = (byte)grey);
        }

        /// <summary>
        /// A new 1-bit black-and-white bitmap: grey at or above the threshold is white.
        /// </summary>
        public static Bitmap GTo2Bit(Bitmap b, int threshold)
        {
            return ToIndexed(b, PixelFormat.Format1bppIndexed, (bytes, row, x, grey) =>
            {
                if (grey >= threshold)
                {
                    bytes[row + x / 8] |= (byte)(0x80 >> (x % 8));
                }
            });
        }

        /// <summary>
        /// The image scaled by factor, for the preview.
        /// </summary>
        public static System.Drawing.Image ResizeImageByPercent(System.Drawing.Image image, double factor)
        {
            return new Bitmap(image, (int)(image.Width * factor), (int)(image.Height * factor));
        }

        /// <summary>
        /// The page scaled by factor, in the colour mode of the input.
        /// </summary>
        public static Bitmap ResizeBmpImageByPercent(Bitmap b, double factor)
        {
            var bmp = new Bitmap(b, (int)(b.Width * factor), (int)(b.Height * factor));
            if (b.PixelFormat != PixelFormat.Format8bppIndexed && b.PixelFormat != PixelFormat.Format1bppIndexed)
            {
                return bmp;
            }
            using (bmp)
            {
                return b.PixelFormat == PixelFormat.Format8bppIndexed ? RGB2Gray(bmp) : GTo2Bit(bmp, 128);
            }
        }

        /// <summary>
        /// Saves the page in the colour mode that displayColor names (0 colour, 1 grey, 2 black-and-white);
        /// black-and-white is written as grey where the format cannot hold 1 bit a pixel (JPEG).
        /// </summary>
        public static void SaveBitmap(Bitmap b, string path, ImageFormat format, int displayColor)
        {
            var grey = displayColor == 1 || displayColor == 2 && format.Equals(ImageFormat.Jpeg);
            var bmp = grey && b.PixelFormat != PixelFormat.Format8bppIndexed ? RGB2Gray(b) : b;
            try
            {
                bmp.Save(path, format);
            }
            catch (NotImplementedException)
            {
                // libgdiplus writes no indexed TIFF: the same grey levels are written as 24 bits.
                using (var rgb = Edit24(bmp, null))
                {
                    rgb.Save(path, format);
                }
            }
            finally
            {
                if (bmp != b)
                {
                    bmp.Dispose();
                }
            }
        }

        /// <summary>
        /// One PDF page for each image, sized from the image's pixels and resolution.
        /// </summary>
        public static void ImageToPdf(List<string> images, string pdfPath)
        {
            using (var document = new PdfDocument())
            {
                foreach (var file in images)
                {
                    using (var image = XImage.FromFile(file))
                    {
                        var page = document.AddPage();
                        page.Width = XUnit.FromPoint(image.PointWidth);
                        page.Height = XUnit.FromPoint(image.PointHeight);
                        using (var gfx = XGraphics.FromPdfPage(page))
                        {
                            gfx.DrawImage(image, 0, 0, image.PointWidth, image.PointHeight);
                        }
                    }
                }
                document.Save(pdfPath);
            }
        }

        /// <summary>
        /// Writes targetPdf with the pages of firstPdf followed by those of secondPdf.
        /// </summary>
        public static void InsertToOnePdf(string firstPdf, string targetPdf, string secondPdf)
        {
            using (var target = new PdfDocument())
            {
                foreach (var file in new[] { firstPdf, secondPdf })
                {
                    using (var source = PdfReader.Open(file, PdfDocumentOpenMode.Import))
                    {
                        foreach (var page in source.Pages)
                        {
                            target.AddPage(page);
                        }
                    }
                }
                target.Save(targetPdf);
            }
        }

        private static Bitmap MapLevels(Bitmap b, Func<int, double> level)
        {
            var table = new byte[256];
            for (var i = 0; i < 256; i++)
            {
                table[i] = Clamp(level(i));
            }
            return Edit24(b, (bytes, stride) =>
            {
                for (var i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = table[bytes[i]];
                }
            });
        }

        /// <summary>
        /// A 24-bit copy of the page, of the same resolution, whose bytes change has edited.
        /// </summary>
        private static Bitmap Edit24(Bitmap b, Action<byte[], int> change)
        {
            var bmp = new Bitmap(b.Width, b.Height, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.DrawImage(b, new Rectangle(0, 0, b.Width, b.Height));
            }
            KeepResolution(bmp, b);
            if (change != null)
            {
                EditBytes(bmp, change);
            }
            return bmp;
        }

        /// <summary>
        /// A new grey indexed bitmap, whose pixels put writes from the grey level of each pixel of b.
        /// </summary>
        private static Bitmap ToIndexed(Bitmap b, PixelFormat format, Action<byte[], int, int, int> put)
        {
            byte[] src = null;
            var srcStride = 0;
            Edit24(b, (bytes, stride) => { src = bytes; srcStride = stride; }).Dispose();
            var bmp = new Bitmap(b.Width, b.Height, format);
            KeepResolution(bmp, b);
            var palette = bmp.Palette;
            var top = palette.Entries.Length - 1;
            for (var i = 0; i <= top; i++)
            {
                palette.Entries[i] = Color.FromArgb(i * 255 / top, i * 255 / top, i * 255 / top);
            }
            bmp.Palette = palette;
            EditBytes(bmp, (bytes, stride) =>
            {
                for (var y = 0; y < b.Height; y++)
                {
                    for (var x = 0; x < b.Width; x++)
                    {
                        put(bytes, y * stride, x, Grey(src, y * srcStride + x * 3));
                    }
                }
            });
            return bmp;
        }

        private static void EditBytes(Bitmap bmp, Action<byte[], int> change)
        {
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, bmp.PixelFormat);
            var bytes = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            change(bytes, data.Stride);
            Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
            bmp.UnlockBits(data);
        }

        private static void KeepResolution(Bitmap bmp, Bitmap b)
        {
            // Pages read by libgdiplus from a .bmp file have resolution 0, which SetResolution refuses.
            if (b.HorizontalResolution > 0 && b.VerticalResolution > 0)
            {
                bmp.SetResolution(b.HorizontalResolution, b.VerticalResolution);
            }
        }

        private static int Grey(byte[] bgr, int p)
        {
            return (bgr[p + 2] * 299 + bgr[p + 1] * 587 + bgr[p] * 114) / 1000;
        }

        private static byte Clamp(double value)
        {
            return (byte)Math.Max(0, Math.Min(255, Math.Round(value)));
        }
    }
}
