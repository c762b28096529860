/*
 * Lists discovered Bluetooth LE devices and lets the user connect to or disconnect from one. The
 * page shares the app-wide view model and its static device collection, scanning while visible and
 * stopping the scan when hidden. Each row's button goes through one handler that picks connect or
 * disconnect from the button's current text, and a successful connect replaces the app's main
 * page.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.BLE.Abstractions;
using Acr.UserDialogs;
using Plugin.BLE.Abstractions.Contracts;

namespace Nautilus
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DevicesPage : ContentPage
    {
        //ViewModel
        public DevicesPage()
        {
            InitializeComponent();

            BindingContext = App.bleViewModel;


            ToolbarItem tbi = new ToolbarItem { Text = AppResources.refresh };
            // The refresh icon is set only on Android; other platforms show the text label.
            if (Device.RuntimePlatform == Device.Android)
                tbi.Icon = "ic_action_refresh.png";
            tbi.Clicked += btnRefresh_Clicked;
            ToolbarItems.Add(tbi);

            deviceListView.ItemsSource = BLEViewModel.DiscoveredDevices;
        }
        protected override void OnAppearing()
        {
            // Scans when on screen, so the page it replaces stops no scan of this one.
            base.OnAppearing();
            App.bleViewModel.startScanningForDevices();
        }
        protected override void OnDisappearing()
        {
            // Stop is requested only while a scan runs, so leaving the page ends the scan started
            // in OnAppearing.
            if (App.BluetoothAdapter.IsScanning)
            {
                App.BluetoothAdapter.StopScanningForDevicesAsync();
            }
            base.OnDisappearing();
        }

        //FUNCTIONS

        //For Toolbar
        private void btnRefresh_Clicked(object sender, EventArgs e)
        {
            App.bleViewModel.refresh();
        }
        //For List
        private void btnConnection_Clicked(object sender, EventArgs e)
        {
            // The button's label, compared with localized resources, decides the action; a label
            // matching neither does nothing.
            if ((sender as Button).Text == AppResources.connect)
            {
                // A second connection is refused while one is open, and the toast appears only
                // when a current device is known.
                if (App.bleViewModel.isConnected == false)
                {
                    btnConnect_Clicked(sender, e);
                } else {
                    if (App.bleViewModel.currentDevice != null )
                        UserDialogs.Instance.Toast(AppResources.Warning_alreadyConnected + App.bleViewModel.currentDevice);
                }
            }
            if ((sender as Button).Text == AppResources.disconnect)
            {
                btnDisconnect_Clicked(sender, e);
            }
        }
        private async void btnDisconnect_Clicked(object sender, EventArgs e)
        {
            try {    
                await App.bleViewModel.disconnect();
                // Refresh runs only after the disconnect completes; an exception in either step
                // shows the disconnect error.
                App.bleViewModel.refresh();              
            }
            catch (Exception)
            {
                UserDialogs.Instance.ShowError(AppResources.Error_disconnect);
            }
        }
        private void btnConnect_Clicked(object sender, EventArgs e)
        {
            IDevice dev = null;
            try
            {
                // Devices are matched by name against the button's ClassId; with duplicate names
                // the last match wins, and with no match dev stays null.
                foreach (DeviceBinding d in BLEViewModel.DiscoveredDevices)
                {
                    if (d.dev.Name == (sender as Button).ClassId)
                        dev = d.dev;
                }
                App.bleViewModel.connect(dev);
                Application.Current.MainPage = new MainPage();                
            }
            catch (Exception)
            {
                // A failure with no matched device shows no error, because dev is still null.
                if (dev != null)
                    UserDialogs.Instance.ShowError(AppResources.Error_connect + dev.Name);
            }
        }
    }
}
