/*
 * Declares five events an implementation raises for packets to send, health parameter updates, ECG
 * pulse updates, status and errors; it declares no methods, so callers interact only by
 * subscribing.
 */
using System;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;
using Xamarin.Forms;

namespace Nautilus
{
    public interface NautilusCom_i
    {
        #region Events
        event EventHandler<SendPacketEventArgs> SendPacket;
        event EventHandler<HealthParamsUpdatedEventArgs> HealthParamsUpdated;
        event EventHandler<EcgPulseUpdatedEventArgs> EcgPulseUpdated;

        event EventHandler<StatusUpdatedEventArgs> StatusUpdated;

        event EventHandler<ErrorUpdatedEventArgs> ErrorUpdated;

        #endregion

    }

}
