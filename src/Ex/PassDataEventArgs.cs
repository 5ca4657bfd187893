using System;

namespace Melvenor.ScanApp.Ex
{
    /// <summary>
    /// What the scan reports to the window: an event name and its data.
    /// </summary>
    public class PassDataEventArgs : EventArgs
    {
        public PassDataEventArgs(string name) : this(name, null)
        {
        }

        public PassDataEventArgs(string name, object data)
        {
            Name = name;
            Data = data;
        }

        public string Name { get; }

        public object Data { get; }
    }
}
