/*
 * Base for device plug-ins. Each handler names itself, reports which device kinds it implements,
 * and overrides the factory methods for those kinds. The defaults return null, or an empty string
 * for photos.
 */
using Raldanor.Common.Printer;
using Raldanor.Common.BarCodeReader;
using Raldanor.Common.CardReader;

namespace Raldanor.Common.Devices
{
    public abstract class DeviceHandler
    {
        public enum DeviceType
        {
            /// <summary>
            /// Each value is a distinct bit, so kinds combine with |. For example, Printer |
            /// CardReader is 0x05.
            /// </summary>
            Printer = 0x01,
            BarCodeReader = 0x02,
            CardReader = 0x04,
            Camera = 0x08
        };

        public abstract string GetDisplayName();
        public abstract DeviceType GetDevicesImplemented();

        public virtual PrinterBase CreatePrinter() { return null; }

        public virtual BarCodeReaderBase CreateBarCodeReader() { return null; }

        public virtual CardReaderBase CreateCardReader() { return null; }

        public virtual string CapturePhoto(string directory, string filename, System.Drawing.Size size)
        {
            return string.Empty;
        }
    }
}
