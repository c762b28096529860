/*
 * Finds, connects to and talks with Bluetooth LE devices whose advertised name contains
 * "Nautilus", and keeps bindable state for the UI. Adapter events feed DeviceDiscovered into the
 * shared DiscoveredDevices list. After connect or connectToKnownDevice, DeviceConnected looks up a
 * GATT service and its two characteristics. Outgoing bytes go from nautilusCom's SendPacket event
 * through writeToSimblee to the write characteristic, and incoming notifications pass through
 * valueUpdated into nautilusCom.receivePacket. currentDevice, the characteristics and the
 * connection flags are shared by all these paths, and the characteristics are only set once
 * DeviceConnected has run for the current device.
 */
using System;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using Acr.UserDialogs;
using System.Threading;

namespace Nautilus
{
    /// <summary>
    /// Each state property raises PropertyChanged only when its value actually changes, so
    /// assigning the same value again does not refresh bindings.
    /// </summary>
    public class BLEViewModel : INotifyPropertyChanged, IBleViewModel
    {
        /// <summary>
        /// Static, so every instance shares one list; every change to it in this class is posted
        /// through Device.BeginInvokeOnMainThread.
        /// </summary>
        public static ObservableCollection<DeviceBinding> DiscoveredDevices = new ObservableCollection<DeviceBinding>();
        IDevice _currentDevice;
        public IDevice currentDevice
        {
            get
            {
                return _currentDevice;
            }

            // Only connect and connectToKnownDevice assign the device, so outside code can read it
            // but not choose it.
            private set
            {
                if (object.Equals(_currentDevice, value))
                    return;
                _currentDevice = value;
                OnPropertyChanged("currentDevice");
            }
        }

        User _currentUser = new User();
        public User currentUser
        {
            get
            {
                return _currentUser;
            }

            set
            {
                if (object.Equals(_currentUser, value))
                    return;
                _currentUser = value;
                OnPropertyChanged("currentUser");
            }
        }

        /// <summary>
        /// Write characteristic found by startSimbleeWriter; while it is null, writeToSimblee
        /// writes nothing and returns false.
        /// </summary>
        ICharacteristic _toSimblee;
        private ICharacteristic toSimblee
        {
            get
            {
                return _toSimblee;
            }

            set
            {
                if(object.Equals(_toSimblee, value))
                    return;
                _toSimblee = value;
                OnPropertyChanged("toSimblee");
            }
        }

        /// <summary>
        /// Notify characteristic found by startSimbleeListener; valueUpdated is attached to it.
        /// </summary>
        ICharacteristic _fromSimblee;
        private ICharacteristic fromSimblee
        {
            get
            {
                return _fromSimblee;
            }

            set
            {
                if (object.Equals(_fromSimblee, value))
                    return;
                _fromSimblee = value;
                OnPropertyChanged("fromSimblee");
            }
        }

        IService _SimbleeService;
        private IService SimbleeService
        {
            get
            {
                return _SimbleeService;
            }
            set
            {
                if (object.Equals(_SimbleeService, value))
                    return;
                _SimbleeService = value;
                OnPropertyChanged("SimbleeService");
            }
        }

        public bool IsConnecting
        {
            get
            {
                return isConnecting;
            }
            set
            {
                if (isConnecting == value)
                    return;
                isConnecting = value;
                OnPropertyChanged("IsConnecting");
            }
        }

        public bool IsScanning
        {
            get
            {
                return isScanning;
            }
            set
            {
                if (isScanning == value)
                    return;
                isScanning = value;
                OnPropertyChanged("IsScanning");
            }
        }

        /// <summary>
        /// Also raises IsDisconnected, since that property is computed from the same field and has
        /// no setter of its own.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return isConnected;
            }
            set
            {
                if (isConnected == value)
                    return;
                isConnected = value;
                OnPropertyChanged("IsDisconnected");
                OnPropertyChanged("IsConnected");
            }
        }

        public bool IsDisconnected
        {
            get
            {
                return !isConnected;
            }
        }

        private bool isScanning;
        private bool isConnecting;
        /// <summary>
        /// Public field; writing it directly skips the notifications that the IsConnected setter
        /// raises.
        /// </summary>
        public bool isConnected = false;
        private bool debug = false;
        /// <summary>
        /// Hex text of the last notification, used by valueUpdated to drop repeats.
        /// </summary>
        private string prevResult = "";
        public NautilusCom_t nautilusCom;
        /// <summary>
        /// The interface view returns the same object as the public field.
        /// </summary>
        NautilusCom_i IBleViewModel.nautilusCom => nautilusCom;
        private CancellationTokenSource tokenSource;

        public BLEViewModel()
        {
            App.BluetoothAdapter.DeviceDiscovered += DeviceDiscovered;
            App.BluetoothAdapter.DeviceConnected += DeviceConnected;
            App.BluetoothAdapter.DeviceDisconnected += DeviceDisconnected;
            App.BluetoothAdapter.DeviceConnectionLost += DeviceConnectionLost;
            App.BluetoothAdapter.ScanTimeoutElapsed += ScanTimeoutElapsed;
            // Each connect replaces this token source with its own, which its progress dialog
            // cancels; a known-device connect's also cancels after 10 s.
            tokenSource = new CancellationTokenSource();
            tokenSource.CancelAfter(10000);
            // Outgoing packets from nautilusCom go to writeToSimblee; the handler awaits the write
            // but ignores its bool result, since writeToSimblee reports its own failures.
            nautilusCom = new NautilusCom_t(480, 480);
            nautilusCom.SendPacket += async (s, e) => await writeToSimblee(e.packet);
        }

        private void DeviceDiscovered(object sender, DeviceEventArgs e)
        {
            // A device is listed once, matched by Id, and only if its state is not Limited and its
            // name is known and contains "Nautilus"; the third DeviceBinding argument is false
            // while a device is connected and true otherwise.
            if (DiscoveredDevices.All(x => x.dev.Id != e.Device.Id) && e.Device.State != DeviceState.Limited && e.Device.Name != null && e.Device.Name.Contains("Nautilus"))
            {
                if (isConnected== true)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DiscoveredDevices.Add(new DeviceBinding(e.Device, AppResources.connect, false));
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DiscoveredDevices.Add(new DeviceBinding(e.Device, AppResources.connect, true));
                    });
                }
            }
        }

        /// <summary>
        /// Async void, so callers cannot await it, and every exception is caught here and shown as
        /// a dialog. currentDevice is set before connecting so that the adapter's DeviceConnected
        /// event matches it and runs the service setup.
        /// </summary>
        public async void connect(IDevice device)
        {
            IsConnecting = true;
            IsScanning = false;
            try
            {
                currentDevice = device;
                await App.BluetoothAdapter.StopScanningForDevicesAsync();
                // A null device or one already connected gets the connection error instead of a
                // new attempt.
                if (currentDevice != null && currentDevice.State != DeviceState.Connected)
                {
                    // A fresh source for each attempt and no timeout, so only the dialog's cancel
                    // button ends the wait; if cancellation makes the connect call throw, the
                    // catch below shows the error.
                    tokenSource = new CancellationTokenSource();
                    ConnectParameters parameters = new ConnectParameters(false,false);
                    ProgressDialogConfig config = new ProgressDialogConfig
                    {
                        Title = AppResources.Info_connectingTo + currentDevice.Name + "...\n",
                        CancelText = AppResources.cancel,
                        IsDeterministic = false,
                        OnCancel = tokenSource.Cancel
                    };
                    // The using block disposes the progress dialog whether the connect call
                    // returns or throws.
                    using (var progress = UserDialogs.Instance.Progress(config))
                    {
                        progress.Show();
                        await App.BluetoothAdapter.ConnectToDeviceAsync(currentDevice, parameters, tokenSource.Token);
                    }
                    if(currentDevice.Name != null)
                    {
                        UserDialogs.Instance.ShowSuccess(AppResources.Info_connectedTo + currentDevice.Name + "!", 2000);
                    }
                    IsConnecting = false;
                    IsConnected = true;
                }
                else
                {
                    UserDialogs.Instance.ShowError(AppResources.Error_connection, 2000);
                    IsConnecting = false;
                }
            }
            catch (Exception)
            {
                if(currentDevice != null && currentDevice.Name != null)
                {
                    UserDialogs.Instance.ShowError(AppResources.Error_connect + currentDevice.Name + "!", 2000);
                }
                IsConnecting = false;
            }
        }

        /// <summary>
        /// Unlike connect, this returns a Task and rethrows after showing its message, so the
        /// caller decides what follows a failure. The device id comes from Settings.LastGuid, which
        /// DeviceConnected saves, and the guid argument appears only in the error text.
        /// </summary>
        public async Task connectToKnownDevice(Guid guid)
        {
            IsConnecting = true;
            IsScanning = false;
            tokenSource = new CancellationTokenSource();
            // Ten seconds from here the token is cancelled whether or not the user pressed cancel.
            tokenSource.CancelAfter(10000);
            try
            {
                ConnectParameters parameters = new ConnectParameters(false,false);
                ProgressDialogConfig config = new ProgressDialogConfig
                {
                    Title = AppResources.Info_connectingToLast + "\n",
                    CancelText = AppResources.cancel,
                    IsDeterministic = false,
                    OnCancel = tokenSource.Cancel
                };
                using (var progress = UserDialogs.Instance.Progress(config))
                {
                    progress.Show(); 
                    currentDevice = await App.BluetoothAdapter.ConnectToKnownDeviceAsync(Settings.LastGuid, parameters, tokenSource.Token);
                }
                // A device with no name counts as a failed connect here and gets the connection
                // error.
                if(currentDevice != null && currentDevice.Name != null)
                {
                    UserDialogs.Instance.ShowSuccess(AppResources.Info_connectedTo + currentDevice.Name + "!", 2000);
                    IsConnecting = false;
                    IsConnected = true;
                    // The handler is called directly here because this path assigns currentDevice
                    // only after the connect call returns, so DeviceConnected passed over the
                    // adapter's event and its service setup runs now.
                    DeviceConnected(this, new DeviceEventArgs());
                }
                else
                {
                    UserDialogs.Instance.ShowError(AppResources.Error_connection, 2000);
                    IsConnecting = false;
                }
            }
            catch (DeviceConnectionException)
            {
                // A DeviceConnectionException is reported as device not found before being
                // rethrown.
                IsConnecting = false;
                UserDialogs.Instance.ShowError(AppResources.Error_notFound, 2000);
                throw;
            }
            catch (Exception)
            {
                IsConnecting = false;
                // When the token was cancelled, by the user or the 10 s timeout, no dialog is
                // shown, but the exception is still rethrown.
                if(!tokenSource.IsCancellationRequested)
                {
                    UserDialogs.Instance.ShowError(AppResources.Error_connect + guid.ToString() + "!", 2000);
                }
                throw;
            }
        }

        /// <summary>
        /// Async void handler that prepares the link to currentDevice. An event whose Device is
        /// null passes the check below, which is how the direct call from connectToKnownDevice gets
        /// through.
        /// </summary>
        public async void DeviceConnected(object sender, DeviceEventArgs e)
        {
            // The adapter's event for a device that is not currentDevice (as during a known-device
            // connect, before currentDevice is assigned) is left to the caller that assigns it.
            if (e.Device != null && e.Device != currentDevice)
                return;
            IsConnected = true;
            // Both characteristics are cleared first so a failed setup never leaves the previous
            // connection's ones in place.
            fromSimblee = null;
            toSimblee = null;
            if (currentDevice!= null)
            {
                try
                {
                    currentDevice.UpdateConnectionInterval(ConnectionInterval.High);
                    SimbleeService = await currentDevice.GetServiceAsync(Guid.Parse("0000fe84-0000-1000-8000-00805f9b34fb"));
                    if (SimbleeService != null)
                    {
                        // Both helpers show their own error and rethrow, which lands in the catch
                        // below; a characteristic that is simply not found does not throw, so
                        // setup goes on with it left null.
                        await startSimbleeWriter();
                        await startSimbleeListener();

                        // A start-measurement request and then, when a user is set, the user's
                        // data go out through App.bleViewModel's nautilusCom, each followed by a
                        // 100 ms pause.
                        App.bleViewModel.nautilusCom.setStartMeasurement(true);
                        await Task.Delay(100);
                        if (App.bleViewModel.currentUser != null)
                        {
                            App.bleViewModel.nautilusCom.setUserData(App.bleViewModel.currentUser.toUserData_t());
                            await Task.Delay(100);
                        }

                        // Saving the id here is what later lets connectToKnownDevice reconnect
                        // without a scan.
                        Settings.LastGuid = currentDevice.Id;
                        if (currentDevice.Name != null)
                        {
                            UserDialogs.Instance.ShowSuccess(AppResources.Info_connectedTo + currentDevice.Name + "!", 2000);
                        }
                    }
                    else
                    {
                        UserDialogs.Instance.ShowError(AppResources.Error_SimbleeService, 2000);
                        await disconnect();
                    }
                }
                catch (System.Exception)
                {
                    // Any failure during setup disconnects and clears both characteristics, so
                    // writeToSimblee returns false afterwards.
                    UserDialogs.Instance.ShowError(AppResources.Error_characteristic, 2000);
                    await disconnect();
                    fromSimblee = null;
                    toSimblee = null;
                }
            }
            else
            {
                UserDialogs.Instance.ShowError(AppResources.Error_connection, 2000);
            }

        }

        /// <summary>
        /// Only clears the flag and shows a toast; the characteristics and the listener stay as
        /// they are.
        /// </summary>
        private void DeviceDisconnected(object sender, DeviceEventArgs e)
        {
            IsConnected = false;
            if (currentDevice != null && currentDevice.Name != null)
            {
                UserDialogs.Instance.Toast(AppResources.Info_disconnectedFrom + currentDevice.Name + "!");
            }
        }

        private void DeviceConnectionLost(object sender, DeviceEventArgs e)
        {
            IsConnected = false;
            // Unlike a normal disconnect, a lost connection also clears startMeasureConfirmed on
            // nautilusCom.
            App.bleViewModel.nautilusCom.startMeasureConfirmed = false;
            if (currentDevice != null && currentDevice.Name != null)
            {
                UserDialogs.Instance.Toast(AppResources.Info_connectionLost + currentDevice.Name + "!");
            }
            if (Device.RuntimePlatform == Device.iOS)
            {
                // On iOS the notification handler is detached and updates are stopped; the stop
                // call is not awaited, so its result and errors are not observed here.
                if(fromSimblee != null)
                {
                    fromSimblee.ValueUpdated -= valueUpdated;
                    fromSimblee.StopUpdatesAsync();
                }
            }
        }

        private void ScanTimeoutElapsed(object sender, EventArgs e)
        {
            IsScanning = false;
        }

        /// <summary>
        /// Does nothing unless currentDevice is connected. The stop-measurement request is made,
        /// 100 ms pass, and then the listener stops and the link is dropped. Errors show a dialog
        /// and are not rethrown, so awaiting callers carry on.
        /// </summary>
        public async Task disconnect()
        {
            try
            {
                if (currentDevice!= null && currentDevice.State == DeviceState.Connected)
                {
                    App.bleViewModel.nautilusCom.setStartMeasurement(false);
                    await Task.Delay(100);
                    // stopSimbleeListener is async void and not awaited, so the disconnect below
                    // may begin before updates have stopped.
                    stopSimbleeListener();

                    await App.BluetoothAdapter.DisconnectDeviceAsync(currentDevice);
                    IsConnected = false;
                }
            }
            catch (Exception)
            {
                UserDialogs.Instance.ShowError(AppResources.Error_disconnect, 2000);
            }
        }

        /// <summary>
        /// Restarts discovery. startScanningForDevices handles its own errors, so this catch only
        /// sees a failure to stop the running scan.
        /// </summary>
        public async void refresh()
        {
            try
            {
                if (App.BluetoothAdapter.IsScanning == true)
                {
                    await App.BluetoothAdapter.StopScanningForDevicesAsync();
                }
                startScanningForDevices();
            }
            catch (Exception)
            {
                UserDialogs.Instance.ShowError(AppResources.Error_refresh, 2000);
            }
        }

        private async Task startSimbleeListener()
        {
            fromSimblee = null;
            try
            {
                fromSimblee = await SimbleeService.GetCharacteristicAsync(Guid.Parse("2d30c082-f39f-4ce6-923f-3484ea480596"));
                if(fromSimblee != null)
                {
                    // Removing the handler before adding it keeps exactly one subscription if
                    // setup runs again on the same characteristic object; removing a handler that
                    // is not attached does nothing.
                    fromSimblee.ValueUpdated -= valueUpdated;
                    fromSimblee.ValueUpdated += valueUpdated;
                    await fromSimblee.StartUpdatesAsync();
                }
                else
                {
                    // Not finding the characteristic only shows a dialog and returns normally, so
                    // DeviceConnected continues.
                    UserDialogs.Instance.ShowError(AppResources.Error_characteristicRead, 2000);
                }
            }
            catch (Exception exception)
            {
                UserDialogs.Instance.ShowError(AppResources.Error_listener, 2000);
                // Rethrown so that DeviceConnected's catch disconnects.
                throw exception;
            }
        }

        private async Task startSimbleeWriter()
        {
            toSimblee = null;
            try
            {
                toSimblee = await SimbleeService.GetCharacteristicAsync(Guid.Parse("2d30c083-f39f-4ce6-923f-3484ea480596"));
                if(toSimblee == null)
                {
                    UserDialogs.Instance.ShowError(AppResources.Error_characteristicWrite, 2000);
                }
                else
                {
                    // Writes go without response, so WriteAsync does not wait for an
                    // acknowledgement from the device.
                    toSimblee.WriteType = CharacteristicWriteType.WithoutResponse;
                }
            }
            catch (Exception exception)
            {
                UserDialogs.Instance.ShowError(AppResources.Error_writer, 2000);
                throw exception;
            }
        }

        /// <summary>
        /// Returns true only when a writable characteristic exists and the write reports success. A
        /// missing characteristic gives false with no message; a thrown error gives false and shows
        /// a dialog.
        /// </summary>
        public async Task<bool> writeToSimblee(byte[] packet)
        {
            bool result = false;
            try
            {
                if ((toSimblee != null) && toSimblee.CanWrite)
                {
                    result = await toSimblee.WriteAsync(packet);
                }
            }
            catch (CharacteristicReadException)
            {
                UserDialogs.Instance.ShowError(AppResources.Error_write, 2000);
            }
            catch (Exception)
            {
                UserDialogs.Instance.ShowError(AppResources.Error_write, 2000);
            }
            return result;
        }

        /// <summary>
        /// Async void: IsScanning goes true at once and is set false here only on error; otherwise
        /// ScanTimeoutElapsed or connect clears it.
        /// </summary>
        public async void startScanningForDevices()
        {
            IsScanning = true;
            try
            {
                // The clear and the re-add of the connected device are both posted to the main
                // thread, with the add after the clear. The connected device stays listed with a
                // disconnect label, and because DeviceDiscovered skips ids already listed, it is
                // not added twice.
                Device.BeginInvokeOnMainThread(() =>
                {
                    DiscoveredDevices.Clear();
                });

                if (currentDevice != null && currentDevice.State == DeviceState.Connected)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DiscoveredDevices.Add(new DeviceBinding(currentDevice, AppResources.disconnect, true));
                    });
                }
                // The scan is awaited, so the catch below also sees errors that end it later.
                await App.BluetoothAdapter.StartScanningForDevicesAsync();
            }
            catch (Exception)
            {
                IsScanning = false;
                UserDialogs.Instance.ShowError(AppResources.Error_scanning, 2000);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null reference.
            var changed = PropertyChanged;
            if (changed == null)
                return;

            changed.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Drops a notification whose bytes equal the previous one and forwards only 20-byte
        /// values. prevResult is updated even for other lengths, so with 20-byte A, then a 5-byte
        /// value, then A again, the second A is forwarded.
        /// </summary>
        private void valueUpdated(object sender, CharacteristicUpdatedEventArgs args)
        {
            byte[] bt = args.Characteristic.Value;
            string result = BitConverter.ToString(bt);

            if(result != prevResult)
            {
                prevResult = result;
                if(bt.Count() == 20)
                {
                    nautilusCom.receivePacket(bt);
                }
            }

        }

        /// <summary>
        /// Async void with every error swallowed, so callers cannot know whether updates actually
        /// stopped.
        /// </summary>
        private async void stopSimbleeListener()
        {
            try
            {
                if (fromSimblee != null)
                {
                    await fromSimblee.StopUpdatesAsync();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
