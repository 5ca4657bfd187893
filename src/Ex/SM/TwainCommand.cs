namespace Melvenor.ScanApp.Ex.SM
{
    /// <summary>
    /// What a window message means to the TWAIN source (1040 is kept free for ScanCommon's own message).
    /// </summary>
    public enum TwainCommand
    {
        Not = -1,
        Null = 0,
        TransferReady = 1,
        CloseRequest = 2,
        CloseOk = 3,
        DeviceEvent = 4
    }
}
