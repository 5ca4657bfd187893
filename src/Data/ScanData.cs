using System.Collections.Generic;
using System.Drawing;

namespace Melvenor.ScanApp.Data
{
    /// <summary>
    /// Where the pages come from: the flatbed or the sheet feeder (ADF).
    /// </summary>
    public enum SSource
    {
        SS_FLATBED,
        SS_ADF
    }

    /// <summary>
    /// The settings of one scan; the main window's PropertyGrid edits them.
    /// </summary>
    public class ScanData
    {
        /// <summary>Flatbed or feeder</summary>
        public SSource ScanSource { get; set; } = SSource.SS_ADF;

        /// <summary>Pixel type asked of the scanner: 0 black-and-white, 1 grey, 2 colour</summary>
        public int Color { get; set; } = 2;

        /// <summary>Resolution asked of the scanner (dpi)</summary>
        public int ResolutionRatio { get; set; } = 200;

        /// <summary>TWAIN page-size code, 0 none</summary>
        public int Size { get; set; }

        /// <summary>Pages to transfer, -1 all</summary>
        public int Count { get; set; } = -1;

        /// <summary>Colour of the saved pages: 0 colour, 1 grey, 2 black-and-white</summary>
        public int DisplayColor { get; set; }

        /// <summary>Resolution written into the saved files (dpi)</summary>
        public int DisplayRes { get; set; } = 200;

        /// <summary>Format: 0 jpg, 1 bmp, 2 tiff, 3 pdf</summary>
        public int Format { get; set; }

        /// <summary>Rotation: 0 none, 1 = 90 degrees, 2 = 180, 3 = 270</summary>
        public int Rotate { get; set; }

        /// <summary>Brightness</summary>
        public int LD { get; set; }

        /// <summary>Contrast</summary>
        public int DBD { get; set; }

        /// <summary>Gamma in tenths</summary>
        public int GAMMA { get; set; } = 10;

        /// <summary>Sharpening</summary>
        public int SD { get; set; }

        /// <summary>Colour saturation</summary>
        public int ColorChange { get; set; }

        /// <summary>Black-and-white threshold 0-255</summary>
        public int FZ { get; set; } = 128;

        /// <summary>Resize the saved pages</summary>
        public bool IsChanegDPI { get; set; }

        /// <summary>Resize factor; a negative value shrinks by its inverse</summary>
        public int Zoom { get; set; } = 1;

        /// <summary>Crop the pages to Range</summary>
        public bool IsUserSetRange { get; set; }

        /// <summary>Width and height of the crop</summary>
        public Size Range { get; set; }

        public bool IsPreview { get; set; }

        /// <summary>Save the pages as one PDF document</summary>
        public bool SaveToOnePdfChecked { get; set; }

        /// <summary>Continuous scanning into one PDF</summary>
        public bool IsInsertToOnePdf { get; set; }

        public bool isPdf { get; set; }

        public List<string> listPDFFiles { get; set; } = new List<string>();

        public int countImages { get; set; }
    }
}
