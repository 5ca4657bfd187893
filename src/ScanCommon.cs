/*
 * Runs a TWAIN scan for a window and turns each transferred page into image files and, when PDF
 * output is chosen, PDF documents, reporting each stage to listeners through the
 * PassDataBetweenForm event with string keys. StartScan resets the shared ScanData and asks the
 * Twain object to acquire; window messages then reach PreFilterMessage, but only while the
 * instance is installed with AddMessageFilter. On TransferReady a worker task pulls batches of
 * native image handles, packs each batch into a COPYDATASTRUCT and posts it to the same window as
 * message 1040. The filter unpacks that message and chains ImageProcess onto a static task, so
 * batches are processed one at a time in the order they arrive. The static Sd, imageProcessTask
 * and pendingBatches are shared by the UI thread and the worker tasks; pendingBatches lets the
 * transfer worker wait until every batch is saved before the final PDF merge and cleanup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Melvenor.ScanApp.Data;
using Melvenor.ScanApp.Ex;
using Melvenor.ScanApp.Ex.Image;
using Melvenor.ScanApp.Ex.SM;

namespace Melvenor.ScanApp
{
    /// <summary>
    /// As an IMessageFilter, once registered, it sees messages from the application's message loop
    /// before they are dispatched; returning true from the filter consumes the message.
    /// </summary>
    internal class ScanCommon : IMessageFilter
    {
        #region IMessageFilter的实现

        /// <summary>
        /// 一个过滤器,为指定什么Windows消息应该被发送到tweain源
        /// </summary>
        /// <param name="m"></param>
        /// <returns>如果消息被处理则为真，否则为假</returns>
        bool IMessageFilter.PreFilterMessage(ref Message m)
        {
            // Any exception inside is logged and the method still returns true, so a failing
            // message is consumed rather than dispatched.
            try
            {
                // msgfilterCounter is reset to 0 each time the filter is installed, so this log
                // line appears once per installation.
                if (msgfilterCounter == 0)
                {
                    LogHelper.Init().WriterLog(" PreFilterMessage");
                    msgfilterCounter = 1;
                }
                TwainCommand cmd;

                //消息名称：WM_USER + 16
                if (m.Msg == 1040)
                {
                    //接受扫描的图片数据
                    LogHelper.Init().WriterLog(" TwainCommand.DoImageProcess");
                    // 1040 equals 0x0400 + 16, the message the transfer worker posts to this
                    // window; it carries a batch and is handled here without going through Twain.
                    cmd = TwainCommand.DoImageProcess;
                }
                else
                {
                    // Twain maps every other message to a command; Not and Null mean the message
                    // does not concern the data source.
                    cmd = tw.PassMessage(ref m);
                }

                if (cmd == TwainCommand.Not || cmd == TwainCommand.Null)
                {
                    if (msgfilterCounter == 0)
                    {
                        LogHelper.Init().WriterLog(" if (cmd == TwainCommand.Not || cmd == TwainCommand.Null)");
                        msgfilterCounter = 1;
                    }
                    // Returning false lets the message be dispatched to its window as usual.
                    return false;
                }

                switch (cmd)
                {
                    // Both closing commands remove this filter first and then close the source, so
                    // no further source messages are routed here.
                    case TwainCommand.CloseRequest://关闭扫描窗口（点关闭按钮）
                        LogHelper.Init().WriterLog("CloseRequest");
                        EndingScan();
                        tw.CloseSrc();
                        break;
                    case TwainCommand.CloseOk://接受扫描结果
                        LogHelper.Init().WriterLog("CloseOk");
                        EndingScan();
                        tw.CloseSrc();
                        break;
                    case TwainCommand.TransferReady://准备转化数据
                        LogHelper.Init().WriterLog("TransferReady");
                        Application.DoEvents();
                        // Handle is passed as the task state and used as the PostMessage target,
                        // so each batch comes back through this window's message loop and this
                        // filter.
                        Task.Factory.StartNew(myHandle =>
                        {
                            try
                            {
                                // Listeners are told to clear their image list before the first
                                // batch of this transfer arrives.
                                PassDataBetweenForm(this, new PassDataEventArgs("imageListClear"));

                                while (true)
                                { 
                                    LogHelper.Init().WriterLog("TransferPictures");
                                    // Each call returns an ArrayList of native memory handles, one
                                    // per page; an empty list ends the transfer loop.
                                    ArrayList pics = tw.TransferPictures();//提取数据到pics
                                    LogHelper.Init().WriterLog("TransferPictures ok");
                                    if (pics.Count == 0)//pics.Count代表扫描生成页面图片的数量
                                    {
                                        LogHelper.Init().WriterLog(" if(pics.Count == 0 )");
                                        break;
                                    }
                                    //将数据set到结构体COPYDATASTRUCT donwData 中
                                    var data = Serialize(pics);
                                    // The struct only travels inside this process: it is written
                                    // into unmanaged memory here and read back in the
                                    // DoImageProcess branch.
                                    var cpd = new COPYDATASTRUCT();
                                    cpd.dwData = 100;
                                    cpd.cbData = data.Length;
                                    // Both blocks from AllocHGlobal are freed by the receiving
                                    // branch once it has read them.
                                    cpd.lpData = Marshal.AllocHGlobal(data.Length);
                                    Marshal.Copy(data, 0, cpd.lpData, data.Length);
                                    //把cpd 转化为IntPtr 类型
                                    var lParam = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(COPYDATASTRUCT)));
                                    Marshal.StructureToPtr(cpd, lParam, true);
                                    LogHelper.Init().WriterLog("TransferPictures ok1");
                                    //直接向操作系统发送消息不等待，消息内容lParam，消息名称1040，wParam（） 向固定hWND发送消息
                                    Interlocked.Increment(ref pendingBatches);
                                    // PostMessage returns without waiting; from here on the
                                    // receiving branch owns the two unmanaged blocks and the page
                                    // handles in the batch.
                                    PostMessage((IntPtr) myHandle, (0x0400 + 16), (0x10), lParam);
                                    Thread.Sleep(500);
                                }

                                // Sd.isPdf is set by ImageProcess when the format is PDF, so the
                                // check waits until every posted batch has been processed.
                                while (Volatile.Read(ref pendingBatches) > 0)
                                {
                                    Thread.Sleep(100);
                                }
                                // For a continuous scan that is not a preview and not on the
                                // flatbed, ImageProcess only collects page images in listPDFFiles,
                                // and the merged PDF is written here once all batches are done.
                                if (Sd.isPdf)
                                {
                                    if(Sd.IsInsertToOnePdf && !Sd.IsPreview)
                                    {
                                        if(SSource.SS_FLATBED != Sd.ScanSource)
                                        {
                                            if (Sd.listPDFFiles.Count > 0)
                                            {
                                                // StaticData.ImageFileName holds the name set by the
                                                // last processed page, so the merged PDF is named
                                                // after that page.
                                                string tmpPDFFile = StaticData.ImageFolder + StaticData.ImageFileName + ".pdf";
                                                ImageHelper.ImageToPdf(Sd.listPDFFiles, tmpPDFFile);
                                            }
                                        }
                                    }
                                }

                                LogHelper.Init().WriterLog("TransferReady:finish");
                                // "finish" is raised only after every posted batch has been
                                // processed and any merged PDF has been written.
                                PassDataBetweenForm(this, new PassDataEventArgs("finish"));

                                LogHelper.Init().WriterLog("TransferReady:EndingScan");
                                // The message filter belongs to the window's thread, so it is
                                // removed there.
                                uiContext.Post(o => EndingScan(), null);

                                LogHelper.Init().WriterLog("TransferReady:CloseSrc");
                                // The source is closed on a separate task, so this worker ends
                                // without waiting for CloseSrc to return.
                                Task.Factory.StartNew(()=>{
                                    tw.CloseSrc();
                                });
                            }
                            catch (Exception ex)
                            {
                                // On failure listeners get "error", the filter is removed on the
                                // UI thread as on success, and the source is closed directly from
                                // this worker.
                                LogHelper.Init().WriterLog("TransferReady error" + ex.StackTrace);
                                PassDataBetweenForm(this, new PassDataEventArgs("error"));
                                uiContext.Post(o => EndingScan(), null);
                                tw.CloseSrc();
                            }
                        }, Handle);
                        break;
                    case TwainCommand.DoImageProcess:
                        LogHelper.Init().WriterLog("DoImageProcess");
                        Application.DoEvents();
                        //从COPYDATASTRUCT m.LParam的IntPtr类型转化为COPYDATASTRUCT 类型
                        var rev = (COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(COPYDATASTRUCT));
                        // The buffer length comes from cbData, which the sender set to the full
                        // length of the serialized array.
                        var bytes = new byte[rev.cbData];
                        //将数据从rev.lpData 放到byte 数组中
                        Marshal.Copy(rev.lpData, bytes, 0, bytes.Length);
                        // Both unmanaged blocks are freed immediately after the copy, so neither
                        // lpData nor m.LParam may be read after this point.
                        Marshal.FreeHGlobal(rev.lpData);
                        Marshal.FreeHGlobal(m.LParam);
                        var state = Deserialize(bytes);
                        // Page processing runs on worker tasks, so the message loop is not
                        // blocked while images are saved; each batch waits for the one before.
                        imageProcessTask = imageProcessTask.ContinueWith((task, myState) =>
                        {
                            // ImageProcess catches its own exceptions, so the decrement below runs
                            // after every batch and the waiting worker is released.
                            ImageProcess(myState);
                            Interlocked.Decrement(ref pendingBatches);
                        }, state);
                        LogHelper.Init().WriterLog("DoImageProcess end");
                        break;
                    // Device events are ignored, but the method still returns true for them, so
                    // they are consumed.
                    case TwainCommand.DeviceEvent:
                        break;
                }
            }
            catch (OutOfMemoryException ex)
            {
                // Out-of-memory errors from unpacking or queuing a batch are logged and the
                // message is treated as handled.
                LogHelper.Init().WriterLog("Scanning size is too large:" + ex);
            }
            catch (Exception ex)
            {
                LogHelper.Init().WriterLog("Scanning monitoring error:" + ex);
            }
            // Every message that reaches the switch, and any that fails, is reported as handled
            // and is not dispatched further.
            return true;
        }

        /// <summary>
        /// 图像处理
        /// </summary>
        private int ImageProcess(object state)
        {
            // Processes one batch of page handles. Each page is written from its DIB to a
            // temporary BMP, optionally cropped, shown as a preview, adjusted by ConvImageCom,
            // rotated and saved in the chosen format. After the loop, PDF output is assembled.
            // Returns -1 for an empty batch and 0 otherwise, even when an exception was caught and
            // mapped to an event key.
            Bitmap bitmap = null;
            LogHelper.Init().WriterLog("ImageProcess:start");
            try
            {
                // A null state makes the Count call throw NullReferenceException, which is
                // reported as "exOut" by the handlers at the end of the method.
                var lstPtr = state as ArrayList;
                //传送的数据为空的情况
                if (lstPtr.Count == 0)
                {
                    PassDataBetweenForm(this, new PassDataEventArgs("offline"));
                    return -1;
                }
                var fileNames = new List<string>();
                for (var i = 0; i < lstPtr.Count; i++)
                {
                    //生成唯一的图片名称（指的是单次扫描结果的图片名称）
                    StaticData.ImageFileName = DateTime.Now.ToString("yyyyMMddHHmmss");
                    
                    if (lstPtr.Count > 0)
                    {
                        // countImages is reset only by StartScan, so the page number keeps
                        // counting across all batches of one scan.
                        ++Sd.countImages;
                        StaticData.ImageFileName += "-";
                        StaticData.ImageFileName += Sd.countImages.ToString();
                    }

                    //生成图片的存储路径
                    StaticData.ImageFilePath = StaticData.TempDataFolder + StaticData.ImageFileName + ".bmp";
                    var path = StaticData.ImageFilePath;

                    // Each entry is a global memory handle; locking it yields the address of the
                    // DIB header.
                    var sourcePtr = (IntPtr)lstPtr[i];

                    var bmpPtr = GlobalLock(sourcePtr);
                    // GetPixelInfo returns the address of the pixel bits that follow the header
                    // and the colour table.
                    var desPtr = GetPixelInfo(bmpPtr);

                    //Windwos GDI 从源设备保存一个图像的所有Dev无关位图（DIB）到一个文件中
                    if (!Gdip.SaveDIBAs(path, bmpPtr, desPtr))
                    {
                        // A failed save is only logged; the steps that read the file below then
                        // throw, and the handlers at the end of the method report the error.
                        LogHelper.Init().WriterLog("transferEnd  SaveDIBAs failed");
                    }
                    // The handle is unlocked and freed here, so this method owns the page memory,
                    // and the same batch must never be processed twice.
                    GlobalUnlock(sourcePtr);
                    GlobalFree(sourcePtr);
                    LogHelper.Init().WriterLog("ImageProcess:transferEnd ");
                    PassDataBetweenForm(this, new PassDataEventArgs("transferEnd"));

                    //把生成图片cut一下
                    if (Sd.IsUserSetRange)
                    {
                        // The saved page is renamed with a ".org" suffix, and a crop from the
                        // top-left corner, Range wide and high, is written back under the original
                        // path.
                        LogHelper.Init().WriterLog("IsUserSetRange ");
                        var origin = path + ".org";
                        File.Move(path, origin);
                        var cut = new ImageCutHelper(0, 0, Sd.Range.Width, Sd.Range.Height);
                        var orgImg = new Bitmap(origin);
                        var cutImg = cut.ImageCut(orgImg);
                        cutImg.Save(path, ImageFormat.Bmp);
                        cutImg.Dispose();
                        orgImg.Dispose();
                    }

                    LogHelper.Init().WriterLog("ImageProcess:imageListAddFile ");
                    // Listeners receive the temporary BMP path of the page, after any crop.
                    PassDataBetweenForm(this, new PassDataEventArgs("imageListAddFile", path));

                    if (Sd.IsPreview)
                    {
                        Bitmap bmpObj;
                        using (var fileBmp = new Bitmap(path))
                        {
                            bmpObj = fileBmp.Clone() as Bitmap;
                        }
                        // The page is scaled to fit the view. Example: a view 800 wide and a page
                        // 2480 wide gives about 0.32.
                        var zoomRate = Math.Min((double)StaticData.Size.Width / bmpObj.Width, (double)StaticData.Size.Height / bmpObj.Height);
                        // A rate of at least 1 means the page already fits the view, so it is
                        // shown at full size; otherwise a scaled copy is shown and the full-size
                        // clone is disposed.
                        if (zoomRate >= 1)
                        {
                            StaticData._ViewBitmap = bmpObj;
                        }
                        else
                        {
                            StaticData._ViewBitmap = new Bitmap(ImageHelper.ResizeImageByPercent(bmpObj, zoomRate));
                            bmpObj.Dispose();
                        }
                    }
                    GC.Collect();

                    PassDataBetweenForm(this, new PassDataEventArgs("info"));

                    LogHelper.Init().WriterLog($"fileName:{path}");
                    // The saved, possibly cropped, BMP is read back as the input for the colour
                    // and size pipeline.
                    var srcBmp = new Bitmap(path);
                    if (srcBmp == null)
                    {
                        LogHelper.Init().WriterLog("New bmp from file Out of memory");
                        throw new OutOfMemoryException();
                    }
                    var convBmp = ConvImageCom(srcBmp);

                    if (convBmp == null)
                    {
                        LogHelper.Init().WriterLog("Out of memory");
                        throw new OutOfMemoryException();
                    }

                    // Rotate values 1, 2 and 3 turn the page 90, 180 and 270 degrees clockwise;
                    // any other value leaves it as it is.
                    switch (Sd.Rotate)
                    {
                        case 1:
                            LogHelper.Init().WriterLog("Rotate90FlipNone");
                            convBmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
                            break;

                        case 2:
                            LogHelper.Init().WriterLog("Rotate180FlipNone");
                            convBmp.RotateFlip(RotateFlipType.Rotate180FlipNone);
                            break;

                        case 3:
                            LogHelper.Init().WriterLog("Rotate270FlipNone");
                            convBmp.RotateFlip(RotateFlipType.Rotate270FlipNone);
                            break;

                        default:
                            break;
                    }

                    // A preview writes nothing to ImageFolder; only the temporary files above are
                    // produced.
                    if (!Sd.IsPreview)
                    {
                        convBmp.SetResolution(Sd.DisplayRes, Sd.DisplayRes);
                        try
                        {
                            // A failure to create the folder is only logged, so the save below
                            // then fails and is caught by the method's handlers.
                            if (!Directory.Exists(StaticData.ImageFolder))
                            {
                                Directory.CreateDirectory(StaticData.ImageFolder);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Init().WriterErrorLog(ex.ToString());
                        }
                        LogHelper.Init().WriterLog("savebitmap");

                        string tmpFileName;
                        // Format 0 writes JPEG, 1 BMP, 2 TIFF and 3 collects PDF page images; any
                        // other value is written by Bitmap.Save under a ".jpg" name and raises no
                        // "imageMailListAdd" event.
                        switch (Sd.Format)
                        {
                            case 0:
                                tmpFileName = StaticData.ImageFolder + StaticData.ImageFileName + ".jpg";
                                ImageHelper.SaveBitmap(convBmp, tmpFileName, ImageFormat.Jpeg, Sd.DisplayColor);
                                PassDataBetweenForm(this, new PassDataEventArgs("imageMailListAdd", tmpFileName));
                                break;

                            case 1:
                                tmpFileName = StaticData.ImageFolder + StaticData.ImageFileName + ".bmp";
                                ImageHelper.SaveBitmap(convBmp, tmpFileName, ImageFormat.Bmp, Sd.DisplayColor);
                                PassDataBetweenForm(this, new PassDataEventArgs("imageMailListAdd", tmpFileName));
                                break;

                            case 2:
                                tmpFileName = StaticData.ImageFolder + StaticData.ImageFileName + ".tiff";
                                ImageHelper.SaveBitmap(convBmp, tmpFileName, ImageFormat.Tiff, Sd.DisplayColor);
                                PassDataBetweenForm(this, new PassDataEventArgs("imageMailListAdd", tmpFileName));
                                break;
                            case 3:
                                // isPdf stays set for the rest of the scan; it is read after this
                                // loop and by the TransferReady worker once all batches are done.
                                Sd.isPdf = true;                                
                                string tmpFileName1;
                                // DisplayColor 2 is the two-level output of ConvImageCom and is
                                // stored as PNG; other colour modes are stored as JPEG. These
                                // temporary files become the PDF pages.
                                if (Sd.DisplayColor == 2)
                                {                                    
                                    tmpFileName1 = StaticData.TempDataFolder + StaticData.ImageFileName + ".png";
                                    ImageHelper.SaveBitmap(convBmp, tmpFileName1, ImageFormat.Png, Sd.DisplayColor);
                                }
                                else
                                {
                                    tmpFileName1 = StaticData.TempDataFolder + StaticData.ImageFileName + ".jpg";
                                    ImageHelper.SaveBitmap(convBmp, tmpFileName1, ImageFormat.Jpeg, Sd.DisplayColor);
                                }

                                // fileNames holds only this batch's pages and feeds the per-batch
                                // PDF built after the loop.
                                fileNames.Add(tmpFileName1);

                                if(Sd.IsInsertToOnePdf && !Sd.IsPreview)
                                {
                                    if(SSource.SS_FLATBED != Sd.ScanSource)
                                    {
                                        // For a continuous scan that is not on the flatbed, pages
                                        // accumulate across batches for the single merge run by
                                        // the TransferReady worker.
                                        Sd.listPDFFiles.Add(tmpFileName1);
                                        LogHelper.Init().WriterLog(string.Format("Add to pdf file list,fileName:{0}", tmpFileName1));
                                    }
                                } 
                                
                                break;

                            default:
                                convBmp.Save(StaticData.ImageFolder + StaticData.ImageFileName + ".jpg");
                                break;
                        }
                    }
                    // Only the first page's bitmap is kept and sent with the "image" event at the
                    // end.
                    if (i == 0)
                        bitmap = convBmp;
                }

                if(Sd.isPdf && !Sd.IsPreview)
                {
                    string tmpPDFFile = StaticData.ImageFolder + StaticData.ImageFileName + ".pdf";
                    // When SaveToOnePdfChecked is set and the scan is continuous but not on the
                    // flatbed, nothing is written here; the merge happens in the TransferReady
                    // worker.
                    if(Sd.SaveToOnePdfChecked) //电子文档
                    {
                        if(Sd.IsInsertToOnePdf) //续扫
                        {
                            if(SSource.SS_FLATBED == Sd.ScanSource)//平板：合成本次页面并插入到总文件中
                            {
                                // On the flatbed, this batch becomes its own PDF. If an earlier
                                // document exists, InsertToOnePdf receives the earlier file, a
                                // temporary target and this batch's file. The temporary result is
                                // then renamed to this batch's name, so the growing document
                                // always carries the latest name.
                                ImageHelper.ImageToPdf(fileNames, tmpPDFFile);

                                string tmpF = tmpPDFFile + ".target.tmp";
                                if (File.Exists(ImageHelper.tmpPdfFile))
                                {
                                    ImageHelper.InsertToOnePdf(ImageHelper.tmpPdfFile, tmpF, tmpPDFFile);
                                    File.Delete(ImageHelper.tmpPdfFile);
                                    File.Delete(tmpPDFFile);
                                    File.Move(tmpF, tmpPDFFile);
                                }

                                // The path is remembered so the next flatbed batch of a continuous
                                // scan merges into this document.
                                ImageHelper.tmpPdfFile = tmpPDFFile;
                            }
                        }
                        else //非续扫
                        {
                            // Without continuous scanning, each batch becomes a separate PDF that
                            // is reported to listeners.
                            ImageHelper.ImageToPdf(fileNames, tmpPDFFile);
                            ImageHelper.tmpPdfFile = tmpPDFFile;
                            PassDataBetweenForm(this, new PassDataEventArgs("imageMailListAdd", tmpPDFFile));
                        }
                    }
                    else //不是电子文档，则不保存pdf
                    {                        
                        //只临时维护一个pdf文件
                        ImageHelper.ImageToPdf(fileNames, tmpPDFFile);
                        // The PDF is still written and reported, but the remembered path is
                        // cleared, so a later continuous flatbed scan starts a new document.
                        ImageHelper.tmpPdfFile = string.Empty;
                        PassDataBetweenForm(this, new PassDataEventArgs("imageMailListAdd", tmpPDFFile));
                    }
                }

                // Sends the first page's converted bitmap; this line is skipped when any exception
                // occurs in the loop.
                PassDataBetweenForm(this, new PassDataEventArgs("image", bitmap));
                LogHelper.Init().WriterLog("ImageProcess:end");
            }
            catch (OutOfMemoryException ex)
            {
                // The handlers run from specific to general, mapping the error type to an event
                // key: out of memory and null references give "exOut", argument errors such as a
                // missing image file give "exOutNoFile", ExternalException, which GDI+ failures
                // use, gives "exOutDataError", and anything else gives "inError".
                PassDataBetweenForm(this, new PassDataEventArgs("exOut"));
                LogHelper.Init().WriterErrorLog(ex.ToString());
            }
            catch (NullReferenceException ex)
            {
                PassDataBetweenForm(this, new PassDataEventArgs("exOut"));
                LogHelper.Init().WriterErrorLog(ex.ToString());
            }
            catch (ArgumentException ex)
            {
                PassDataBetweenForm(this, new PassDataEventArgs("exOutNoFile"));
                LogHelper.Init().WriterErrorLog(ex.ToString());
            }
            catch (ExternalException ex)
            {
                PassDataBetweenForm(this, new PassDataEventArgs("exOutDataError"));
                LogHelper.Init().WriterErrorLog(ex.ToString());
            }
            catch (Exception ex)
            {
                PassDataBetweenForm(this, new PassDataEventArgs("inError"));
                LogHelper.Init().WriterErrorLog(ex.ToString());
            }

            return 0;
        }

        /// <summary>
        /// 得到像素信息
        /// </summary>
        /// <param name="bmpptr"></param>
        /// <returns></returns>
        protected IntPtr GetPixelInfo(IntPtr bmpptr)
        {
            // Reads the BITMAPINFOHEADER at the start of a locked DIB and returns the address
            // where its pixel bits begin.
            var bmi = new NativeMethods.BITMAPINFOHEADER();
            var rect = new Rectangle();
            LogHelper.Init().WriterLog("GetPixelInfo,start");
            long lNumColors = 0;

            try
            {
                // This PtrToStructure overload fills an existing object, so BITMAPINFOHEADER has
                // to be a class with sequential or explicit layout.
                Marshal.PtrToStructure(bmpptr, bmi);

                rect.X = rect.Y = 0;
                rect.Width = bmi.biWidth;
                rect.Height = bmi.biHeight;
                LogHelper.Init().WriterLog($"GetPixelInfo,end {rect.Width}, {rect.Height}");
                // A size of 0 is filled in from the row length padded to 4 bytes. Example: width
                // 101 at 24 bits gives 2424 + 31 = 2455, masked to 2432 bits, which is 304 bytes
                // per row, times the height.
                if (bmi.biSizeImage == 0)
                {
                    bmi.biSizeImage = (((bmi.biWidth * bmi.biBitCount + 31) & -32) >> 3) * bmi.biHeight;
                }

                lNumColors = bmi.biClrUsed;
                // Images of 8 bits or fewer without biClrUsed get a full table of 2 to the bit
                // count entries, for example 2 entries for 1-bit; 24-bit images keep 0 and have no
                // table.
                if (lNumColors == 0 && bmi.biBitCount <= 8)
                    lNumColors = 1 << bmi.biBitCount;

                // The pixel bits start after the header and the colour table, 4 bytes per entry,
                // so the result is the header address plus biSize plus 4 times the colour count.
                // Example: an 8-bit image with biClrUsed 0 has 256 entries, so the offset is 1024
                // + 40 = 1064 bytes. The address is computed in 64 bits.
                lNumColors = lNumColors * 4 + bmi.biSize + (long)bmpptr;
            }
            catch (Exception ex)
            {
                LogHelper.Init().WriterLog(ex.Message);
            }
            // The returned address points into the locked block, so it is valid only until
            // ImageProcess unlocks and frees the handle.
            return (IntPtr)lNumColors;
        }

        public void AddMessageFilter()
        {
            // The msgfilter flag ensures the filter is added only once; EndingScan clears the flag
            // so the filter can be installed again.
            if (!msgfilter)
            {
                LogHelper.Init().WriterLog("ScanCommon ,msgfilter = true;");
                msgfilter = true;
                msgfilterCounter = 0;
                Application.AddMessageFilter(this);
                LogHelper.Init().WriterLog("ScanCommon ,msgfilter = true end;");
            }
        }

        public void EndingScan()
        {
            LogHelper.Init().WriterLog("Scan Common EndingScan,start");
            try
            {
                // The flag makes repeated calls harmless; this runs from the close commands, from
                // the end of a transfer and from StartScan failures.
                if (msgfilter)
                {
                    LogHelper.Init().WriterLog("ScanCommon ,RemoveMessageFilter ;");
                    Application.RemoveMessageFilter(this);
                    msgfilter = false;
                    LogHelper.Init().WriterLog("ScanCommon ,RemoveMessageFilter end;");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Init().WriterLog(ex.Message);
            }

            LogHelper.Init().WriterLog("Scan Common EndingScan,end");
        }

        #endregion

        #region 变量定义

        /// <summary>
        /// Window handle passed to Twain.Init and used as the PostMessage target for transferred
        /// batches.
        /// </summary>
        private IntPtr Handle;

        /// <summary>
        /// Backing field for the tw property, which creates the Twain object on first use.
        /// </summary>
        private Twain _tw;

        /// <summary>
        /// Static, so the settings are shared by every instance and read by ImageProcess on worker
        /// tasks; each StartScan replaces them.
        /// </summary>
        public static ScanData Sd;

        /// <summary>
        /// True while this instance is registered with Application.AddMessageFilter.
        /// </summary>
        private bool msgfilter;

        /// <summary>
        /// 0 until the filter has logged its first message after installation, then 1.
        /// </summary>
        private int msgfilterCounter;

        /// <summary>
        /// Captured when the object is constructed, so the instance must be created on the UI
        /// thread for EndingScan to be posted there.
        /// </summary>
        private readonly SynchronizationContext uiContext = SynchronizationContext.Current;

        // Static like Sd, which every page batch works on.
        private static Task imageProcessTask = Task.CompletedTask;

        /// <summary>
        /// Number of batches posted but not yet processed: raised before each post and lowered
        /// after each ImageProcess. The transfer worker waits for it to reach zero.
        /// </summary>
        private static int pendingBatches;

        #endregion

        #region 事件

        /// <summary>
        /// The key in PassDataEventArgs selects the stage; events are raised on the UI thread and
        /// on worker tasks, so handlers must marshal to the UI themselves.
        /// </summary>
        public delegate void PassDataBetweenFormHandler(object sender, PassDataEventArgs e);

        public event PassDataBetweenFormHandler PassDataBetweenForm;

        #endregion

        #region DLL函数定义

        /// <summary>
        /// The Global* imports operate on the page memory handles returned by
        /// Twain.TransferPictures.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern IntPtr GlobalLock(IntPtr handle);

        [DllImport("kernel32.dll")]
        internal static extern int GlobalUnlock(IntPtr handle);

        [DllImport("kernel32.dll")]
        internal static extern IntPtr GlobalFree(IntPtr handle);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern void OutputDebugString(string outstr);

        //异步发送消息
        [DllImport("User32.dll")]
        public static extern int PostMessage(IntPtr hWnd, uint Msg, uint wParam, IntPtr lParam);

        //异步发送消息
        [DllImport("user32.dll")]
        public static extern void PostMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        //查找窗口
        [DllImport("User32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        #endregion

        //将扫描的二进制数据转化为byte[]数组
        public byte[] Serialize(object data)
        {
            // Layout is an Int32 count followed by one Int64 per handle; for two handles that is 4
            // + 16 = 20 bytes. Anything other than an ArrayList gives count 0, and every item must
            // be an IntPtr or the cast throws.
            var list = data as ArrayList ?? new ArrayList();
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write(list.Count);
            foreach (var item in list)
            {
                bw.Write(((IntPtr)item).ToInt64());
            }
            bw.Flush();
            // GetBuffer returns the whole internal buffer, which can be longer than the bytes
            // written; Deserialize reads only the counted entries, so trailing bytes are ignored.
            return ms.GetBuffer();
        }

        //将byte[]数据转化为Object数据
        public object Deserialize(byte[] data)
        {
            var ms = new MemoryStream(data);
            var br = new BinaryReader(ms);
            // Mirrors Serialize: the count is read first, then that many Int64 values are turned
            // back into handles, which stay valid because sender and receiver share one process.
            var count = br.ReadInt32();
            var list = new ArrayList();
            for (var i = 0; i < count; i++)
            {
                list.Add(new IntPtr(br.ReadInt64()));
            }
            return list;
        }

        /// <summary>
        /// Sequential layout keeps the field order identical for StructureToPtr on the sending side
        /// and PtrToStructure on the receiving side.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public int dwData; //定义要传送的资料型态
            public int cbData; //定义传送资料的大小
            public IntPtr lpData; //传送的资料
        }


        public ScanCommon(IntPtr Handle)
        {
            // _tw is always null in a new instance, so the constructor always creates and
            // initialises a Twain object bound to this handle.
            this.Handle = Handle;
            if (_tw == null)
            {
                _tw = new Twain();
                _tw.Init(Handle);
            }
        }
        /// <summary>
        /// 属性：twain
        /// </summary>
        private Twain tw
        {
            get
            {
                // Creates the Twain object on first access if the constructor did not already do
                // so.
                if (_tw == null)
                {
                    _tw = new Twain();
                    _tw.Init(Handle);
                }
                return _tw;
            }
        }

        /// <summary>
        /// 关闭Tw资源
        /// </summary>
        public void CloseScan()
        {
            // The source is closed only while the filter is installed, which is the period during
            // which a scan is running.
            if (tw != null && msgfilter)
            {
                tw.CloseSrc();
            }
        }

        /// <summary>
        /// 开始扫描
        /// </summary>
        public void StartScan(ScanData sd)
        {
            // The page counter, the PDF page list and the PDF flag are reset for each new scan, so
            // file suffixes begin again at 1.
            Sd = sd;
            Sd.listPDFFiles.Clear();
            Sd.countImages = 0;
            Sd.isPdf = false;
            try
            {
                // A false result from Acquire means the scan did not start: Twain's message is
                // sent with "exit". On success "success" is sent, and the pages arrive later
                // through TransferReady messages.
                if (!Scanning(sd))
                {
                    LogHelper.Init().WriterLog("Scanning： false");
                    var ms = tw.ShowMessage();
                    tw.CloseSrc();
                    PassDataBetweenForm(this, new PassDataEventArgs("exit", ms));

                    GC.Collect();
                }
                else
                {
                    PassDataBetweenForm(this, new PassDataEventArgs("success"));
                }
            }
            catch (Exception ex)
            {
                // Any exception removes the filter before "error" is raised, so later messages are
                // no longer intercepted.
                EndingScan();
                LogHelper.Init().WriterLog(ex.ToString());
                PassDataBetweenForm(this, new PassDataEventArgs("error"));
            }
        }

        /// <summary>
        /// 扫描
        /// </summary>
        /// <param name="sd"></param>
        /// <returns></returns>
        private bool Scanning(ScanData sd)
        {
            LogHelper.Init().WriterLog("Scanning start");
            // Acquire receives the source, colour mode, resolution, size and page count from the
            // settings.
            return tw.Acquire(sd.ScanSource, sd.Color, sd.ResolutionRatio, sd.Size, 0, sd.Count);
        }

        private Bitmap ConvImageCom(Bitmap bitmap)
        {
            // For any mode except DisplayColor 2, brightness, contrast and gamma are applied;
            // gamma is GAMMA divided by 10, so 10 gives 1.0. Mode 1 then converts to grey and mode
            // 2 to two levels using threshold FZ. IsChanegDPI finally resizes the result.
            var bmp = bitmap;
            LogHelper.Init().WriteDetailLog("ConvImageCom");
            if (Sd.DisplayColor != 2)
            {
                // The extra steps run only when the pixel count is below StaticData.SMSize; for
                // example, a 2000 by 3000 page has 6,000,000 pixels to compare.
                var useKLGamma = bmp.Width * bmp.Height < StaticData.SMSize;
                Bitmap bmp1 = null, bmp2 = null;
                LogHelper.Init().WriteDetailLog("ConvImageCom KiLighten start");
                bmp1 = ImageHelper.KiLighten(bmp, Sd.LD);
                LogHelper.Init().WriteDetailLog("ConvImageCom KiLighten end");

                LogHelper.Init().WriteDetailLog("ConvImageCom KiContrast start");
                bmp1 = ImageHelper.KiContrast(bmp1, Sd.DBD);
                LogHelper.Init().WriteDetailLog("ConvImageCom KiContrast end");

                LogHelper.Init().WriteDetailLog("ConvImageCom KiGamma start");
                bmp1 = ImageHelper.KiGamma(bmp1, Sd.GAMMA / 10.0f);
                LogHelper.Init().WriteDetailLog("ConvImageCom KiGamma end");

                if (useKLGamma && (Sd.SD != 0 || Sd.ColorChange != 0))
                {
                    LogHelper.Init().WriteDetailLog("ConvImageCom GetPGD start");
                    // GetPGD takes SD divided by 50 and ToYSXZ takes ColorChange divided by 250,
                    // so values of 50 and 250 both give a factor of 1.0.
                    bmp2 = ImageHelper.GetPGD(bmp1, Sd.SD / 50f, StaticData.TempDataFolder);
                    LogHelper.Init().WriteDetailLog("ConvImageCom GetPGD end");
                    LogHelper.Init().WriteDetailLog("ConvImageCom ToYSXZ start");
                    bmp2 = ImageHelper.ToYSXZ(bmp2, Sd.ColorChange / 250.0f);
                    LogHelper.Init().WriteDetailLog("ConvImageCom ToYSXZ end");
                }
                else
                {
                    LogHelper.Init().WriterLog("ConvImageCom Skip GetPGD and ToYSXZ");
                }

                // The result is bmp2 if it was produced, otherwise bmp1, otherwise the input
                // bitmap; when bmp2 is chosen, the input and a distinct bmp1 are disposed.
                if (useKLGamma && bmp2 == null)
                {
                    LogHelper.Init().WriterLog("ConvImageCom img process");
                    if (bmp1 != null)
                    {
                        bmp = bmp1;
                    }
                    else
                    {
                        bmp = bitmap;
                    }
                }
                else
                {
                    if (bmp2 == null)
                    {
                        if (bmp1 != null)
                        {
                            bmp = bmp1;
                        }
                        else
                        {
                            bmp = bitmap;
                            if (bmp1 != null)
                            {
                                bmp1.Dispose();
                            }
                        }
                    }
                    else if (bmp != bmp2)
                    {
                        bmp = bmp2;
                        bitmap.Dispose();
                        if (bmp1 != null && bmp != bmp1)
                        {
                            bmp1.Dispose();
                        }
                    }
                }
            }
            switch (Sd.DisplayColor)
            {
                case 1:
                    {
                        LogHelper.Init().WriteDetailLog("RGB2Gray");
                        // 24-bit colour pages are converted to grey and the colour bitmap is
                        // disposed; a 96 dpi reading is replaced with DisplayRes first. Other
                        // formats only get DisplayRes and are not converted.
                        if (bmp.PixelFormat == PixelFormat.Format24bppRgb)
                        {
                            if (bmp.HorizontalResolution == 96)
                            {
                                LogHelper.Init().WriteDetailLog($"24 dpi:{bmp.HorizontalResolution}");
                                bmp.SetResolution(Sd.DisplayRes, Sd.DisplayRes);
                            }
                            LogHelper.Init().WriteDetailLog($" dpi:{bmp.HorizontalResolution}");
                            var graybmp = ImageHelper.RGB2Gray(bmp);

                            if (bmp != null)
                            {
                                bmp.Dispose();
                            }
                            bmp = graybmp;
                        }
                        else
                        {
                            bmp.SetResolution(Sd.DisplayRes, Sd.DisplayRes);

                            LogHelper.Init().WriteDetailLog(bmp.PixelFormat.ToString());
                        }
                    }

                    break;

                case 2:
                     {
                        Bitmap graybmp = null;
                        // Pages that are not already 8-bit indexed are first converted to grey and
                        // the original is disposed; the grey or the original 8-bit image then goes
                        // to GTo2Bit with threshold FZ.
                        if (bmp.PixelFormat != PixelFormat.Format8bppIndexed)
                        {
                            graybmp = ImageHelper.RGB2Gray(bmp);
                            if (bmp != null)
                            {
                                bmp.Dispose();
                            }
                            bmp = null;
                        }
                        LogHelper.Init().WriteDetailLog("GTo2Bit");
                        if (graybmp != null && graybmp.PixelFormat == PixelFormat.Format8bppIndexed)
                        {
                            LogHelper.Init().WriteDetailLog("GTo2Bit:8");
                        }
                        else
                            LogHelper.Init().WriteDetailLog(graybmp == null ? bmp.PixelFormat.ToString() : graybmp.PixelFormat.ToString());

                        bmp = ImageHelper.GTo2Bit(graybmp == null ? bmp : graybmp, Sd.FZ);
                    }

                    break;

                default:
                    break;
            }

            if (Sd.IsChanegDPI)
            {
                LogHelper.Init().WriterLog("IsChanegDPI ");
                LogHelper.Init().WriterLog($"resize image bmp {bmp.Width} {bmp.Height} {Sd.Zoom}");
                Bitmap bmp3 = null;
                // A negative Zoom is inverted: -2 gives 1 / 2 = 0.5, halving each side, while a
                // positive Zoom such as 2 is used directly; the old bitmap is disposed afterwards.
                if (Sd.Zoom < 0)
                {
                    bmp3 = ImageHelper.ResizeBmpImageByPercent(bmp, -1.0 / Sd.Zoom);
                }
                else
                {
                    bmp3 = ImageHelper.ResizeBmpImageByPercent(bmp, Sd.Zoom);
                }
                if (bmp != null)
                {
                    bmp.Dispose();
                }
                bmp = bmp3;
            }
            // The returned bitmap belongs to ImageProcess, which rotates and saves it.
            return bmp;
        }
    }
}
