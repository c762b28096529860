/*
 * Shows the active user's calibration state and offers two buttons that open the single-point or
 * two-point calibration page. The constructor builds the layout once, reading App.bleViewModel for
 * the current user and the calibration date. OnAppearing rewrites the calibration label each time
 * the page comes back into view. Both click handlers first check that a device is connected and
 * then that a user is chosen. The two-point path also needs a finished single-point calibration
 * with a median value; if any check fails, a warning alert appears instead of navigation.
 */
using System;
using Xamarin.Forms;

namespace Nautilus
{
	public class CalibrationPage : ContentPage
	{
        /// <summary>
        /// Kept as a field, unlike the other labels, because OnAppearing updates its text after
        /// construction.
        /// </summary>
        private Label lblCalibration;

        public CalibrationPage()
		{
            Title = AppResources.Title_CalibrationPage;

            var btnSinglePointCalibration = new Button
            {
                AutomationId = "btnSinglePointCalibration",
                Text = AppResources.Title_SinglePointCalibrationPage,
            };
            btnSinglePointCalibration.Clicked += btnSinglePointCalibration_Clicked;

            var btnTwoPointCalibration = new Button
            {
                AutomationId= "btnTwoPointCalibration",
                Text = AppResources.Title_TwoPointCalibrationPage
            };

            btnTwoPointCalibration.Clicked += btnTwoPointCalibration_Clicked;

            var lblCalibrationInfo = new Label
            {
                Text = AppResources.calibrationInfo,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };

            var lblActiveUser = new Label
            {
                Text = AppResources.currentUser,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };

            // Either the fallback text or the username is appended to the currentUser prefix, so
            // the label reads as one line; this text is set only here and is not refreshed when
            // the page reappears.
            if (App.bleViewModel.currentUser == null)
                lblActiveUser.Text += AppResources.noUser;
            else
                lblActiveUser.Text += App.bleViewModel.currentUser.username;

            lblCalibration = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };

            // The null check comes first so isCalibrated is never read on a missing user; a user
            // who exists but is not calibrated gets the same text as no user.
            if(App.bleViewModel.currentUser != null && App.bleViewModel.currentUser.isCalibrated)
            {
                lblCalibration.Text = AppResources.calibratedOn + " " + App.bleViewModel.currentUser.calibrationDate;
            }else
            {
                lblCalibration.Text = AppResources.notCalibrated;
            }

            var line1 = new BoxView
            {
                HeightRequest = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Color = Color.Gray
            };

            var line2 = new BoxView
            {
                HeightRequest = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Color = Color.Gray
            };

            Content = new StackLayout
            {
                Children =
                {
                    lblCalibrationInfo,
                    line1,
                    lblActiveUser,
                    lblCalibration,
                    line2,
                    btnSinglePointCalibration,
                    btnTwoPointCalibration
                    
                },
                Margin = 10
            };

        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Only the calibrated case is written here, so a calibration recorded while another
            // page was on top shows once this page is visible again; otherwise the label keeps its
            // previous text.
            if(App.bleViewModel.currentUser != null && App.bleViewModel.currentUser.isCalibrated)
            {
                lblCalibration.Text = AppResources.calibratedOn + " " + App.bleViewModel.currentUser.calibrationDate;
            }
        }

        private async void btnSinglePointCalibration_Clicked(object sender, EventArgs e)
        {
            // Connection is checked before the user, so with no device and no user only the
            // no-device warning appears.
            if (App.bleViewModel.isConnected)
            {
                if (App.bleViewModel.currentUser != null)
                {
                    await Navigation.PushAsync(new SinglePointCalibrationPage(false));
                }
                else
                {
                    await DisplayAlert(AppResources.Warning, AppResources.pleaseChooseUser, AppResources.OK);
                }
                   
            }
                
            else
                await DisplayAlert(AppResources.Warning, AppResources.Warning_noDeviceConnected, AppResources.OK);
        }

        private async void btnTwoPointCalibration_Clicked(object sender, EventArgs e)
        {
            if (App.bleViewModel.isConnected)
            {
                if(App.bleViewModel.currentUser != null)
                {
                    // Both the calibrated flag and a non-null bpMedian are required, and failing
                    // either one shows the same single-point warning.
                    if (App.bleViewModel.currentUser.isCalibrated && App.bleViewModel.currentUser.bpMedian != null)
                        await Navigation.PushAsync(new TwoPointCalibrationPage());
                    else
                        await DisplayAlert(AppResources.Warning, AppResources.Warning_performSinglePoint, AppResources.OK);
                }
                else
                {
                    await DisplayAlert(AppResources.Warning, AppResources.pleaseChooseUser, AppResources.OK);
                }
            }
                
            else
                await DisplayAlert(AppResources.Warning, AppResources.Warning_noDeviceConnected, AppResources.OK);
        }

    }
}
