using System;
using Xamarin.Forms;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Acr.UserDialogs;
using System.Threading.Tasks;

namespace Nautilus
{
	public partial class App : Application
	{

		static UserDatabase database;
		private static readonly IAdapter _bluetoothAdapter;
		private static readonly IBluetoothLE _ble;
		public static BLEViewModel bleViewModel;
		public static DataStorageModel dataModel;
		public static int ScreenWidth;
		public static int ScreenHeight;
		public static bool settingsOk = false;
		public static bool runOnce = true;


		public static IAdapter BluetoothAdapter
		{
			get { return _bluetoothAdapter; }
		}

		public static IBluetoothLE BLE
		{
			get { return _ble; }
		}

		public static UserDatabase Database
		{
			// The database is created on first access, using the platform's local file path from
			// IFileHelper.
			get
			{
				// initialize user Database
				if (database == null)
				{
					//user database...
					database = new UserDatabase(DependencyService.Get<IFileHelper>().GetLocalFilePath("UserSQLite.db3"));
				}
				return database;
			}
		}

		/// <summary>
		/// Runs once, before the first use of App. The adapter's scan mode is set here so that
		/// every later scan uses low latency.
		/// </summary>
		static App()
		{
			//create (singleton) instances of the BLE access
			_ble = CrossBluetoothLE.Current;
			_bluetoothAdapter = CrossBluetoothLE.Current.Adapter;
			_bluetoothAdapter.ScanMode = ScanMode.LowLatency;
			bleViewModel = new BLEViewModel();
			dataModel = new DataStorageModel();
		}


		public App()
		{
			InitializeComponent();
			init();
		}

		private async void init()
		{

			// Only Android reloads the last user and their measurements. MainPage is assigned only
			// after that load is awaited, so the first page sees the loaded user.
			if (Device.RuntimePlatform == "Android")
			{
				await loadUser();
				// loadMeasurements dereferences currentUser, so it must not run when no user was
				// restored.
				if (bleViewModel.currentUser != null)
				{
					await loadMeasurements();
				}
			}
	
			MainPage = new MainPage();

		}

		/// <summary>
		/// This method loads the user from the database
		/// </summary>
		/// <returns>The user.</returns>
		public static async Task loadUser()
		{
			// -1 in Settings.LastUser means no user was stored, and currentUser is cleared.
			if (Settings.LastUser != -1)
			{
				bleViewModel.currentUser = await Database.GetUserAsync(Settings.LastUser);
			}
			else
			{
				bleViewModel.currentUser = null;
			}
		}

		/// <summary>
		/// This method loads all measurements from the user
		/// </summary>
		/// <returns>The measurements.</returns>
		public static async Task loadMeasurements()
		{
			bleViewModel.currentUser.measurements = await Database.GetMeasurementsAsync(bleViewModel.currentUser.ID);
			// A null result from the database becomes an empty list, so callers can iterate
			// measurements without a null check.
			if (bleViewModel.currentUser.measurements == null)
			{
				bleViewModel.currentUser.measurements = new System.Collections.Generic.List<Measurement>();
			}
		}

		#region overrides

		protected override async void OnStart()
		{
			// Handle when your app starts

			if (Device.RuntimePlatform == "Android")
			{
				//check permissions
				await checkLocationPermission();
				// Each check is awaited in turn (location, storage, Bluetooth, then GPS), so only
				// one dialog or permission request is shown at a time.
				await checkStoragePermission();

				//check bluetooth settings
				await checkBluetoothSetting();
				//check gps setting
				await checkGPSSetting();
			}

		}
		protected override void OnSleep()
		{
			// Handle when your app sleeps
		}

		protected override void OnResume()
		{
			// Handle when your app resumes

		}

		#endregion


		/// <summary>
		/// Bluetooth enabled?
		/// </summary>
		/// <returns>The bluetooth setting.</returns>
		async Task checkBluetoothSetting()
		{
			if (BLE.State != BluetoothState.On)
			{
				// The alert is awaited, so the Bluetooth settings screen opens only after the user
				// dismisses it.
				await UserDialogs.Instance.AlertAsync(AppResources.enableBT, AppResources.Warning, AppResources.OK);

				DependencyService.Get<IPermissionHandler>().ShowBluetoothSetting();
			}
		}

		/// <summary>
		/// GPS enabled?
		/// </summary>
		/// <returns>The GPS setting.</returns>
		async Task checkGPSSetting()
		{
			if (!DependencyService.Get<IPermissionHandler>().checkGPS())
			{
				await UserDialogs.Instance.AlertAsync(AppResources.enableLS, AppResources.Warning, AppResources.OK);

				DependencyService.Get<IPermissionHandler>().ShowGPSSetting();
			}
		}

		/// <summary>
		/// Check and Ask storage permission ... for Android only
		/// </summary>
		/// <returns>The storage permission.</returns>
		async Task checkStoragePermission()
		{

			// Any exception from the permission or dialog calls is caught here, so startup goes on
			// to the remaining checks.
			try
			{
				var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);
				if (status != PermissionStatus.Granted)
				{
					// The rationale alert appears only when the platform asks for it, and it is
					// dismissed before the request is made.
					if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Storage))
					{
						await UserDialogs.Instance.AlertAsync(AppResources.Warning_storagePermission, AppResources.Warning, AppResources.OK);
					}

					var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Storage });
					// The result may lack the key, in which case the earlier status is kept.
					if (results.ContainsKey(Permission.Storage))
						status = results[Permission.Storage];
				}
			}
			catch (Exception)
			{

			}

		}

		/// <summary>
		/// Check and Ask location permission  ... for Android only
		/// </summary>
		/// <returns>The location permission.</returns>
		async Task checkLocationPermission()
		{
			try
			{
				var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);
				if (status != PermissionStatus.Granted)
				{
					if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Location))
					{
						await UserDialogs.Instance.AlertAsync(AppResources.Warning_locationPermission, AppResources.Warning, AppResources.OK);

					}

					var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Location });
					if (results.ContainsKey(Permission.Location))
						status = results[Permission.Location];
				}
			}
			catch (Exception)
			{

			}
		}
	}
}
