/*
 * Builds the window in code and connects it to a ScanCommon created once the window handle exists.
 * Scan adds the message filter and starts a scan with the Settings edited in the PropertyGrid, and
 * Stop closes the scan. Events from the scan are listed and may replace the shown page.
 * StaticData.Size follows the picture box, and closing the form closes the scan first.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Melvenor.ScanApp.Data;
using Melvenor.ScanApp.Ex;

namespace Melvenor.ScanApp
{
    /// <summary>
    /// The main window: the settings of the scan, Scan and Stop, the events of the scan and the page.
    /// </summary>
    internal class MainForm : Form
    {
        internal readonly ScanData Settings = new ScanData();
        internal readonly Button ScanButton = new Button { Text = "Scan" };
        internal readonly ListBox EventList = new ListBox { Dock = DockStyle.Bottom, Height = 150 };
        private readonly Button stopButton = new Button { Text = "Stop" };
        private readonly PictureBox pictureBox = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        private ScanCommon scanCommon;

        public MainForm()
        {
            Text = "ScanApp";
            ClientSize = new Size(900, 600);
            Directory.CreateDirectory(StaticData.TempDataFolder);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 35 };
            buttons.Controls.AddRange(new Control[] { ScanButton, stopButton });
            Controls.AddRange(new Control[] { pictureBox, EventList, new PropertyGrid { Dock = DockStyle.Left, Width = 300, SelectedObject = Settings }, buttons });
            // scanCommon is set in OnHandleCreated, so these handlers rely on the handle existing
            // before any click, which a visible window ensures.
            ScanButton.Click += (sender, e) =>
            {
                scanCommon.AddMessageFilter();
                scanCommon.StartScan(Settings);
            };
            stopButton.Click += (sender, e) => scanCommon.CloseScan();
            pictureBox.SizeChanged += (sender, e) => StaticData.Size = pictureBox.Size;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The handle exists only from here, not in the constructor, so ScanCommon is created
            // here.
            scanCommon = new ScanCommon(Handle);
            scanCommon.PassDataBetweenForm += OnPassData;
            StaticData.Size = pictureBox.Size;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // CloseScan runs before EndingScan, and both run before the base closing logic.
            scanCommon.CloseScan();
            scanCommon.EndingScan();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The scan reports from worker threads, so each event is handed to the window's thread.
        /// </summary>
        private void OnPassData(object sender, PassDataEventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => OnPassData(sender, e)));
                return;
            }
            // String data shows as "name: data"; any other data shows only the name.
            EventList.Items.Add(e.Data is string ? e.Name + ": " + e.Data : e.Name);
            // An "image" event shows its Bitmap, while an "info" event shows the shared
            // StaticData._ViewBitmap.
            if (e.Name == "image" && e.Data is Bitmap)
            {
                pictureBox.Image = (Bitmap)e.Data;
            }
            else if (e.Name == "info")
            {
                pictureBox.Image = StaticData._ViewBitmap;
            }
        }
    }
}
