/*
 * Drives a scanner through the TWAIN 1.x source manager in twain_32.dll. Init opens the manager
 * with the window handle and reads the default source's identity into srcds. Acquire opens that
 * source, sets its capabilities and enables it. The window's messages must then go through
 * PassMessage until it reports a page ready, after which TransferPictures pulls the pending pages
 * as native DIB handles and CloseSrc disables and closes the source. The open flag, set when the
 * source opens and cleared by CloseSrc, gates PassMessage and CloseSrc and chooses whom
 * ShowMessage asks.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Melvenor.ScanApp.Data;

namespace Melvenor.ScanApp.Ex.SM
{
    /// <summary>
    /// A TWAIN 1.x client: opens the source manager and its default source, sets the capabilities
    /// of a scan, passes window messages to the source and pulls the pages as DIB handles.
    /// </summary>
    public class Twain
    {
        /// <summary>
        /// TWAIN protocol values for groups, data types, messages, return codes, capabilities and
        /// item types; only those this client sends or tests.
        /// </summary>
        private const int DG_CONTROL = 1, DG_IMAGE = 2;
        private const short DAT_CAPABILITY = 1, DAT_EVENT = 2, DAT_IDENTITY = 3, DAT_PARENT = 4, DAT_PENDINGXFERS = 5,
            DAT_STATUS = 8, DAT_USERINTERFACE = 9, DAT_IMAGEINFO = 0x101, DAT_IMAGENATIVEXFER = 0x104;
        private const short MSG_GET = 1, MSG_GETDEFAULT = 3, MSG_SET = 6, MSG_XFERREADY = 0x101, MSG_CLOSEDSREQ = 0x102,
            MSG_CLOSEDSOK = 0x103, MSG_DEVICEEVENT = 0x104, MSG_OPENDSM = 0x301, MSG_OPENDS = 0x401, MSG_CLOSEDS = 0x402,
            MSG_DISABLEDS = 0x501, MSG_ENABLEDS = 0x502, MSG_PROCESSEVENT = 0x601, MSG_ENDXFER = 0x701;
        private const short TWRC_SUCCESS = 0, TWRC_DSEVENT = 4, TWRC_XFERDONE = 6;
        private const short CAP_XFERCOUNT = 0x0001, CAP_FEEDERENABLED = 0x1002, ICAP_PIXELTYPE = 0x0101,
            ICAP_XRESOLUTION = 0x1118, ICAP_YRESOLUTION = 0x1119, ICAP_SUPPORTEDSIZES = 0x1122;
        private const short TWTY_INT16 = 1, TWTY_UINT16 = 4, TWTY_BOOL = 6, TWTY_FIX32 = 7;

        /// <summary>
        /// appid names this program in every call and is passed [In, Out] so the manager can write
        /// into it. srcds starts empty, is filled by Init, then names the source in every DS call
        /// and serves as CloseSrc's lock.
        /// </summary>
        private readonly TwIdentity appid = new TwIdentity { Id = 0, ProtocolMajor = 1, ProtocolMinor = 9, SupportedGroups = DG_CONTROL | DG_IMAGE, ProductName = "ScanApp" };
        private readonly TwIdentity srcds = new TwIdentity();
        private IntPtr hwnd;
        private bool open;

        /// <summary>
        /// Opens the source manager with the window and takes its default source.
        /// </summary>
        public void Init(IntPtr hwndp)
        {
            hwnd = hwndp;
            var parent = hwndp;
            // The default source is asked for only when the manager opens; on failure srcds keeps
            // its empty fields and nothing is reported.
            if (DSMparent(appid, IntPtr.Zero, DG_CONTROL, DAT_PARENT, MSG_OPENDSM, ref parent) == TWRC_SUCCESS)
            {
                DSMident(appid, IntPtr.Zero, DG_CONTROL, DAT_IDENTITY, MSG_GETDEFAULT, srcds);
            }
        }

        /// <summary>
        /// Opens the source, sets the capabilities of the scan and enables the source.
        /// </summary>
        public bool Acquire(SSource source, int color, int resolution, int size, int showUI, int count)
        {
            if (DSMident(appid, IntPtr.Zero, DG_CONTROL, DAT_IDENTITY, MSG_OPENDS, srcds) != TWRC_SUCCESS)
            {
                return false;
            }
            // open is set before enabling, so it stays true when MSG_ENABLEDS fails and CloseSrc
            // can still close the source.
            open = true;
            // SetCap reports no result, so a refused value does not stop the next one. For
            // example, SS_ADF writes 1 to CAP_FEEDERENABLED.
            SetCap(CAP_FEEDERENABLED, TWTY_BOOL, source == SSource.SS_FLATBED ? 0 : 1);
            SetCap(ICAP_PIXELTYPE, TWTY_UINT16, color);
            SetCap(ICAP_XRESOLUTION, TWTY_FIX32, resolution);
            SetCap(ICAP_YRESOLUTION, TWTY_FIX32, resolution);
            SetCap(ICAP_SUPPORTEDSIZES, TWTY_UINT16, size);
            SetCap(CAP_XFERCOUNT, TWTY_INT16, count);
            // ShowUI is cut to 16 bits and ModalUI is always 1. The source's dialog, if shown, has
            // the window given to Init as parent.
            var guif = new TwUserInterface { ShowUI = (short)showUI, ModalUI = 1, ParentHand = hwnd };
            return DSuserif(appid, srcds, DG_CONTROL, DAT_USERINTERFACE, MSG_ENABLEDS, guif) == TWRC_SUCCESS;
        }

        /// <summary>
        /// Hands a window message to the open source and tells what it means.
        /// </summary>
        public TwainCommand PassMessage(ref Message m)
        {
            if (!open)
            {
                return TwainCommand.Not;
            }
            // The message is rebuilt as a Win32 MSG in unmanaged memory, because the source reads
            // it through EventPtr; time and point stay zero.
            var winmsg = new WinMsg { hwnd = m.HWnd, message = m.Msg, wParam = m.WParam, lParam = m.LParam };
            var evtmsg = new TwEvent { EventPtr = Marshal.AllocHGlobal(Marshal.SizeOf(winmsg)) };
            try
            {
                Marshal.StructureToPtr(winmsg, evtmsg.EventPtr, false);
                // Any return but TWRC_DSEVENT means the message was not for the source, and Not is
                // returned.
                if (DSevent(appid, srcds, DG_CONTROL, DAT_EVENT, MSG_PROCESSEVENT, ref evtmsg) != TWRC_DSEVENT)
                {
                    return TwainCommand.Not;
                }
            }
            finally
            {
                // Freeing before the switch is sound because the switch reads only evtmsg.Message,
                // which the by-ref call copied back into the managed struct.
                Marshal.FreeHGlobal(evtmsg.EventPtr);
            }
            switch (evtmsg.Message)
            {
                case MSG_XFERREADY:
                    return TwainCommand.TransferReady;
                case MSG_CLOSEDSREQ:
                    return TwainCommand.CloseRequest;
                case MSG_CLOSEDSOK:
                    return TwainCommand.CloseOk;
                case MSG_DEVICEEVENT:
                    return TwainCommand.DeviceEvent;
                default:
                    return TwainCommand.Null;
            }
        }

        /// <summary>
        /// Transfers every page pending now; an empty list when none is.
        /// </summary>
        public ArrayList TransferPictures()
        {
            // Each pass reads the image info, then takes the page by native transfer. Any other
            // result ends the loop but keeps the pages already taken, so a failure on the first
            // page gives an empty list.
            var pics = new ArrayList();
            var pxfr = new TwPendingXfers();
            do
            {
                var iinf = new TwImageInfo();
                var hbitmap = IntPtr.Zero;
                if (DSiinf(appid, srcds, DG_IMAGE, DAT_IMAGEINFO, MSG_GET, iinf) != TWRC_SUCCESS
                    || DSixfer(appid, srcds, DG_IMAGE, DAT_IMAGENATIVEXFER, MSG_GET, ref hbitmap) != TWRC_XFERDONE)
                {
                    break;
                }
                // The DIB handle goes to the caller as it is; nothing here frees it.
                pics.Add(hbitmap);
                // MSG_ENDXFER writes the pages still pending into pxfr.Count, and the loop runs
                // while that is nonzero. pxfr starts at 0, so if Count is never written the loop
                // stops after one page.
                DSpxfer(appid, srcds, DG_CONTROL, DAT_PENDINGXFERS, MSG_ENDXFER, pxfr);
            }
            while (pxfr.Count != 0);
            return pics;
        }

        /// <summary>
        /// Disables and closes the open source.
        /// </summary>
        public void CloseSrc()
        {
            // open is cleared first under the lock, so repeated or concurrent calls close only
            // once. The source is disabled before it is closed, the order the TWAIN states
            // require.
            lock (srcds)
            {
                if (!open)
                {
                    return;
                }
                open = false;
                var guif = new TwUserInterface();
                DSuserif(appid, srcds, DG_CONTROL, DAT_USERINTERFACE, MSG_DISABLEDS, guif);
                DSMident(appid, IntPtr.Zero, DG_CONTROL, DAT_IDENTITY, MSG_CLOSEDS, srcds);
            }
        }

        /// <summary>
        /// The last failure in words.
        /// </summary>
        public string ShowMessage()
        {
            var status = new TwStatus();
            // When the source is open its status is asked; otherwise a null destination asks the
            // manager.
            DSstatus(appid, open ? srcds : null, DG_CONTROL, DAT_STATUS, MSG_GET, status);
            switch (status.ConditionCode)
            {
                case 0:
                    return "No error";
                case 3:
                    return "No scanner connected";
                case 6:
                    return "The scanner does not support this setting";
                case 9:
                case 11:
                    return "The scanner was called out of order";
                case 10:
                    return "The scanner refused a value";
                default:
                    return "Operation error";
            }
        }

        /// <summary>
        /// The 6-byte container holds the item type as 16 bits at offset 0 and the value as 32 bits
        /// at offset 2. For INT16 and FIX32 only the low 16 bits are kept. A count of -1 becomes
        /// 0xFFFF, which reads back as -1 in 16 bits, and 200 dpi becomes whole part 200 with
        /// fraction 0.
        /// </summary>
        private void SetCap(short cap, short type, int value)
        {
            // A TW_FIX32 holds the whole part in its low 16 bits and the fraction in the high ones.
            var cont = Marshal.AllocHGlobal(6);
            Marshal.WriteInt16(cont, type);
            Marshal.WriteInt32(cont, 2, type == TWTY_INT16 || type == TWTY_FIX32 ? value & 0xFFFF : value);
            var twcap = new TwCapability { Cap = cap, ConType = 5, Handle = cont };
            DScap(appid, srcds, DG_CONTROL, DAT_CAPABILITY, MSG_SET, twcap);
            Marshal.FreeHGlobal(cont);
        }

        /// <summary>
        /// Each import below is the single DSM_Entry export, declared once for each shape of its
        /// arguments. Manager calls pass IntPtr.Zero as destination; source calls pass srcds.
        /// </summary>
        [DllImport("twain_32.dll", EntryPoint = "DSM_Entry")]
        private static extern short DSMparent([In, Out] TwIdentity origin, IntPtr zeroptr, int dg, short dat, short msg, ref IntPtr refptr);

        [DllImport("twain_32.dll", EntryPoint = "DSM_Entry")]
        private static extern short DSMident([In, Out] TwIdentity origin, IntPtr zeroptr, int dg, short dat, short msg, [In, Out] TwIdentity idds);

        [DllImport("twain_32.dll", EntryPoint = "DSM_Entry")]
        private static extern short DSuserif([In, Out] TwIdentity origin, [In, Out] TwIdentity dest, int dg, short dat, short msg, TwUserInterface guif);

        [DllImport("twain_32.dll", EntryPoint = "DSM_Entry")]
        private static extern short DSevent([In, Out] TwIdentity origin, [In, Out] TwIdentity dest, int dg, short dat, short msg, ref TwEvent evt);

        [DllImport("twain_32.dll", EntryPoint = "DSM_Entry")]
        private static extern short DSstatus([In, Out] TwIdentity origin, [In] TwIdentity dest, int dg, short dat, short msg, [In, Out] TwStatus dsmstat);

        [DllImport("twain_32.dll", EntryPoint = "DSM_Entry")]
        private static extern short DScap([In, Out] TwIdentity origin, [In] TwIdentity dest, int dg, short dat, short msg, [In, Out] TwCapability capa);

        [DllImport("twain_32.dll", EntryPoint = "DSM_Entry")]
        private static extern short DSiinf([In, Out] TwIdentity origin, [In] TwIdentity dest, int dg, short dat, short msg, [In, Out] TwImageInfo imginf);

        [DllImport("twain_32.dll", EntryPoint = "DSM_Entry")]
        private static extern short DSixfer([In, Out] TwIdentity origin, [In] TwIdentity dest, int dg, short dat, short msg, ref IntPtr hbitmap);

        [DllImport("twain_32.dll", EntryPoint = "DSM_Entry")]
        private static extern short DSpxfer([In, Out] TwIdentity origin, [In] TwIdentity dest, int dg, short dat, short msg, [In, Out] TwPendingXfers pxfr);

        /// <summary>
        /// Pack = 2 and the fixed 34-character ANSI strings set the byte layout the manager reads;
        /// changing field order or sizes breaks every call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2, CharSet = CharSet.Ansi)]
        private class TwIdentity
        {
            public int Id;
            public short MajorNum, MinorNum, Language, Country;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
            public string Info;
            public short ProtocolMajor, ProtocolMinor;
            public int SupportedGroups;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
            public string Manufacturer;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
            public string ProductFamily;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
            public string ProductName;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private class TwUserInterface
        {
            public short ShowUI, ModalUI;
            public IntPtr ParentHand;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private class TwStatus
        {
            public short ConditionCode, Reserved;
        }

        /// <summary>
        /// TwEvent is a struct passed by ref, so the Message the source writes comes back to
        /// PassMessage.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct TwEvent
        {
            public IntPtr EventPtr;
            public short Message;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private class TwImageInfo
        {
            public int XResolution, YResolution;
            public int ImageWidth, ImageLength;
            public short SamplesPerPixel;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public short[] BitsPerSample = new short[8];
            public short BitsPerPixel, Planar, PixelType, Compression;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private class TwPendingXfers
        {
            public short Count;
            public int EOJ;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private class TwCapability
        {
            public short Cap, ConType;
            public IntPtr Handle;
        }

        /// <summary>
        /// Laid out as the Win32 MSG, with the point as two ints.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinMsg
        {
            public IntPtr hwnd;
            public int message;
            public IntPtr wParam, lParam;
            public int time, x, y;
        }
    }
}
