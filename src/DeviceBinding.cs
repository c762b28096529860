using Plugin.BLE.Abstractions.Contracts;

namespace Nautilus
{
    /// <summary>
    /// One row of the device list: the device, the caption of its button and whether the button
    /// is shown.
    /// </summary>
    public class DeviceBinding
    {
        public IDevice dev { get; set; }
        public string conn { get; set; }
        public bool isVisible { get; set; }

        public DeviceBinding(IDevice dev, string conn, bool isVisible)
        {
            this.dev = dev;
            this.conn = conn;
            this.isVisible = isVisible;
        }
    }
}
