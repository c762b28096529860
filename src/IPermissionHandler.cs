/*
 * Abstracts opening Bluetooth or GPS settings and checking GPS state.
 */
using Nautilus;

namespace Nautilus
{
    public interface IPermissionHandler
    {
        void ShowBluetoothSetting();
        void ShowGPSSetting();
        bool checkGPS();
    }
}
