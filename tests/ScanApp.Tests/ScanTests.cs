using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Melvenor.ScanApp.Data;
using Melvenor.ScanApp.Ex.Image;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Melvenor.ScanApp.Tests
{
    /// <summary>
    /// Scans through the main window, as a user does, with the stand-in scanner reading pages from SCANNER_PAGES.
    /// </summary>
    public class ScanTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance keeps runs from seeing each other's pages or output;
        /// Dispose removes it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "scan-" + Guid.NewGuid().ToString("N"));
        private readonly string pages;
        private readonly string images;
        private readonly List<MainForm> forms = new List<MainForm>();

        public ScanTests()
        {
            pages = Directory.CreateDirectory(Path.Combine(root, "pages")).FullName;
            images = Directory.CreateDirectory(Path.Combine(root, "images")).FullName;
            StaticData.ImageFolder = images + Path.DirectorySeparatorChar;
            // Static fields outlive a test instance, so the PDF path is reset here to keep one
            // test's PDF out of the next.
            ImageHelper.tmpPdfFile = string.Empty;
            Environment.SetEnvironmentVariable("SCANNER_PAGES", pages);
        }

        public void Dispose()
        {
            // Forms opened through Open are closed before their temporary tree is deleted.
            forms.ForEach(form => form.Close());
            Directory.Delete(root, true);
        }

        [Fact]
        public void FeederScanSavesEveryPageAsJpg()
        {
            Page("1.bmp", 40, 30, (x, y) => Color.Red);
            Page("2.bmp", 40, 30, (x, y) => Color.Blue);

            var events = Scan(Open(sd => { }));

            Assert.Contains("success", events);
            Assert.Equal(2, Directory.GetFiles(images, "*.jpg").Length);
        }

        [Theory]
        [InlineData(1, 1, 128, PixelFormat.Format8bppIndexed, 100)]
        [InlineData(1, 2, 150, PixelFormat.Format1bppIndexed, 0)]
        [InlineData(1, 2, 90, PixelFormat.Format1bppIndexed, 255)]
        [InlineData(2, 2, 150, PixelFormat.Format24bppRgb, 0)]
        public void DisplayColorAndThresholdSetTheSavedColours(int fileFormat, int displayColor, int fz, PixelFormat format, int left)
        {
            // The left half is grey 100 and the right half grey 200. The threshold decides each
            // half: 150 gives 0 and 255, while 90 puts both above it, giving 255 and 255.
            Page("1.bmp", 40, 30, (x, y) => x < 20 ? Color.FromArgb(100, 100, 100) : Color.FromArgb(200, 200, 200));

            Scan(Open(sd => { sd.Format = fileFormat; sd.DisplayColor = displayColor; sd.FZ = fz; }));

            using (var saved = SavedPage())
            {
                Assert.Equal(format, saved.PixelFormat);
                Assert.Equal(left, saved.GetPixel(5, 5).R);
                // Only the 8-bit output keeps 200 as it is; the other formats push the right half
                // to white.
                Assert.Equal(format == PixelFormat.Format8bppIndexed ? 200 : 255, saved.GetPixel(35, 5).R);
            }
        }

        [Theory]
        [InlineData(1, 0, 0, 1, 30, 40)]
        [InlineData(0, 20, 10, 1, 20, 10)]
        [InlineData(0, 0, 0, -2, 20, 15)]
        [InlineData(0, 0, 0, 2, 80, 60)]
        public void RotateCropAndZoomSetTheSavedSize(int rotate, int rangeWidth, int rangeHeight, int zoom, int width, int height)
        {
            // From a 40x30 page, rotation swaps to 30x40, a 20x10 range crops to that size, zoom
            // -2 halves to 20x15, and zoom 2 doubles to 80x60.
            Page("1.bmp", 40, 30, (x, y) => Color.Green);

            Scan(Open(sd =>
            {
                sd.Format = 1;
                sd.Rotate = rotate;
                sd.IsUserSetRange = rangeWidth > 0;
                sd.Range = new Size(rangeWidth, rangeHeight);
                // Zoom applies only with the DPI flag set, so the flag is set only when zoom
                // differs from 1.
                sd.IsChanegDPI = zoom != 1;
                sd.Zoom = zoom;
            }));

            using (var saved = SavedPage())
            {
                Assert.Equal(new Size(width, height), saved.Size);
            }
        }

        [Theory]
        [InlineData(50, 0, 1)]
        [InlineData(0, 50, -1)]
        public void BrightnessAndContrastMoveAPixel(int ld, int dbd, int direction)
        {
            Page("1.bmp", 40, 30, (x, y) => Color.FromArgb(100, 100, 100));

            Scan(Open(sd => { sd.Format = 1; sd.LD = ld; sd.DBD = dbd; }));

            using (var saved = SavedPage())
            {
                // On grey 100, brightness 50 raises the red value and contrast 50 lowers it; only
                // the sign is checked.
                Assert.Equal(direction, Math.Sign(saved.GetPixel(10, 10).R - 100));
            }
        }

        [Theory]
        [InlineData(2000, 20)]
        [InlineData(40, 30)]
        public void PreviewIsFittedIntoTheViewAndNotSaved(int width, int height)
        {
            // The 2000-wide page is wider than the view and the 40-wide one is narrower; both must
            // fit within it.
            Page("1.bmp", width, height, (x, y) => Color.Gray);

            var events = Scan(Open(sd => sd.IsPreview = true));

            Assert.Contains("info", events);
            Assert.Contains("image", events);
            Assert.InRange(StaticData._ViewBitmap.Width, 1, StaticData.Size.Width);
            Assert.Empty(Directory.GetFiles(images));
        }

        [Fact]
        public void EightBitPageKeepsItsPalette()
        {
            using (var page = new Bitmap(40, 30, PixelFormat.Format8bppIndexed))
            {
                var palette = page.Palette;
                palette.Entries[0] = Color.FromArgb(255, 0, 0);
                palette.Entries[1] = Color.FromArgb(0, 0, 255);
                page.Palette = palette;
                var data = page.LockBits(new Rectangle(0, 0, 40, 30), ImageLockMode.WriteOnly, page.PixelFormat);
                // At 8 bits one byte is one pixel, so the column index decides the entry: columns
                // below 20 get 0 (red) and the rest get 1 (blue).
                var bytes = Enumerable.Range(0, data.Stride * 30).Select(i => (byte)(i % data.Stride < 20 ? 0 : 1)).ToArray();
                Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
                page.UnlockBits(data);
                page.Save(Path.Combine(pages, "1.bmp"), ImageFormat.Bmp);
            }

            Scan(Open(sd => sd.Format = 1));

            using (var saved = SavedPage())
            {
                // Colours are compared, not indices, so the saved file must carry the palette.
                Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), saved.GetPixel(5, 5).ToArgb());
                Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), saved.GetPixel(35, 5).ToArgb());
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FeederPdfScanGivesOnePdfOfAllPages(bool saveToOnePdf)
        {
            for (var i = 1; i <= 3; i++)
            {
                Page(i + ".bmp", 1200, 1200, (x, y) => Color.Yellow);
            }

            var form = Open(sd => { sd.Format = 3; sd.SD = 50; sd.SaveToOnePdfChecked = saveToOnePdf; sd.IsInsertToOnePdf = true; });
            Scan(form);

            Assert.Equal(3, PdfPages());

            // The same pages are still in the folder, so the JPEG rescan yields three files next
            // to the PDF.
            form.Settings.Format = 0;
            Assert.Contains("image", Scan(form));
            Assert.Equal(3, Directory.GetFiles(images, "*.jpg").Length);
        }

        [Fact]
        public void TwoFlatbedScansGoIntoOnePdf()
        {
            var form = Open(sd => { sd.ScanSource = SSource.SS_FLATBED; sd.Format = 3; sd.SaveToOnePdfChecked = true; sd.IsInsertToOnePdf = true; });
            Page("1.bmp", 40, 30, (x, y) => Color.Red);
            Scan(form);
            Thread.Sleep(1000);
            // Only page 2 is left for the second flatbed scan; the PDF then holds one page from
            // each scan.
            File.Delete(Path.Combine(pages, "1.bmp"));
            Page("2.bmp", 40, 30, (x, y) => Color.Blue);
            Scan(form);

            Assert.Equal(2, PdfPages());
        }

        [Fact]
        public void NoScannerReportsExitAndAnEmptyFeederClosesTheSource()
        {
            Environment.SetEnvironmentVariable("SCANNER_PAGES", null);
            Assert.Contains("exit: No scanner connected", Scan(Open(sd => { })));

            Environment.SetEnvironmentVariable("SCANNER_PAGES", pages);
            var form = Open(sd => { });
            // Two seconds, since an empty feeder may report no finish.
            Scan(form, 2);
            Assert.Empty(Directory.GetFiles(images));

            Page("1.bmp", 40, 30, (x, y) => Color.Red);
            // The same form must still scan after the empty run.
            Scan(form);
            Assert.Single(Directory.GetFiles(images, "*.jpg"));
        }

        private MainForm Open(Action<ScanData> set)
        {
            var form = new MainForm();
            form.Show();
            set(form.Settings);
            forms.Add(form);
            return form;
        }

        /// <summary>
        /// Clicks Scan and pumps messages until the scan finishes or fails, then a moment for the last batch.
        /// </summary>
        private static List<string> Scan(MainForm form, int seconds = 20)
        {
            // Cleared so that only this scan's entries are returned.
            form.EventList.Items.Clear();
            form.ScanButton.PerformClick();
            var watch = Stopwatch.StartNew();
            var end = TimeSpan.FromSeconds(seconds);
            var ended = false;
            while (watch.Elapsed < end)
            {
                // The scan reports through the form, so messages must be pumped on this thread
                // while waiting.
                Application.DoEvents();
                Thread.Sleep(10);
                if (!ended && form.EventList.Items.Cast<string>().Any(e => e == "finish" || e.StartsWith("exit")))
                {
                    ended = true;
                    // After the first "finish" or exit entry, one more second collects late
                    // entries; otherwise the wait runs to its full limit.
                    end = watch.Elapsed + TimeSpan.FromSeconds(1);
                }
            }
            return form.EventList.Items.Cast<string>().ToList();
        }

        private void Page(string name, int width, int height, Func<int, int, Color> color)
        {
            // SetPixel throws on indexed formats, so pages are drawn as 24-bit.
            using (var page = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                for (var y = 0; y < height; y++)
                {
                    for (var x = 0; x < width; x++)
                    {
                        page.SetPixel(x, y, color(x, y));
                    }
                }
                page.Save(Path.Combine(pages, name), ImageFormat.Bmp);
            }
        }

        private Bitmap SavedPage()
        {
            // Single throws unless the folder holds exactly one file.
            return new Bitmap(Directory.GetFiles(images).Single());
        }

        private int PdfPages()
        {
            using (var pdf = PdfReader.Open(Directory.GetFiles(images, "*.pdf").Single(), PdfDocumentOpenMode.Import))
            {
                return pdf.PageCount;
            }
        }
    }
}
