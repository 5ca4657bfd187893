namespace Melvenor.ScanApp.Ex.SM
{
    /// <summary>
    /// What a window message means to the TWAIN source, or to ScanCommon, whose own message 1040
    /// (WM_USER + 16) carries a batch of pages.
    /// </summary>
    public enum TwainCommand
    {
        Not = -1,
        Null = 0,
        TransferReady = 1,
        CloseRequest = 2,
        CloseOk = 3,
        DeviceEvent = 4,
        DoImageProcess = 1040
    }
}
