namespace Raldanor.Common.Devices
{
    /// <summary>
    /// Marks a class as a device, such as a printer.
    /// </summary>
    public interface IDevice
    {
    }
}
