using Raldanor.Common.Printer;

namespace Raldanor.Common.Devices
{
    /// <summary>
    /// Called when a device failed to open, before it is tried again.
    /// </summary>
    public interface IOpenCheckDelegate
    {
        void CheckOpenDevice(PrinterBase device);
    }
}
