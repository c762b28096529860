/*
 * Builds a form page that edits one User object in place through data bindings, with labels and
 * inputs laid out in an eleven-row, two-column grid. The same object is the page's BindingContext,
 * so the save, delete and calibrate handlers read it back from there. Save validates it and writes
 * it to App.Database; delete removes it after confirmation; calibrate makes it the current user
 * and swaps the main page's detail to calibration. When a device is connected, save and calibrate
 * push the user's profile to it with setUserData, and delete pushes an empty profile when no
 * current user remains, each followed by a 100 ms pause. The back button opens a confirm dialog,
 * which calls OnBackButtonPressed again to actually leave the page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using FluentValidation.Results;
using Plugin.Settings;


namespace Nautilus
{
    public class NewUserPage : ContentPage
    {
        /// <summary>
        /// ROW_HEIGHT is the fixed height of every grid row; GUI_MARGIN pads labels on the left and
        /// inputs on the right, so both columns keep away from the screen edges.
        /// </summary>
        const int ROW_HEIGHT = 40;
        const int GUI_MARGIN = 30;
        /// <summary>
        /// BTN_WIDTH is applied to the icon buttons only on Android, while BTN_WIDTH_LARGE sizes
        /// the calibrate button on every platform.
        /// </summary>
        const int BTN_WIDTH = 70;
        const int BTN_WIDTH_LARGE = 145;

        /// <summary>
        /// The object being edited; it is also the BindingContext, so the handlers that cast
        /// BindingContext get this same instance.
        /// </summary>
        User user;
        /// <summary>
        /// Kept as a field so that OnAppearing can refresh the calibration status each time the
        /// page is shown.
        /// </summary>
        Label lblCalibration;
        /// <summary>
        /// Drives the two-pass back handling: while true, back opens the discard dialog and the
        /// press is swallowed; once the dialog sets it false, the next OnBackButtonPressed call
        /// pops the page.
        /// </summary>
        bool _canClose;
        /// <summary>
        /// A field, unlike the other inputs, because calcNewArtLen sets its binding again.
        /// </summary>
        Entry entArterialLength;

        /// <summary>
        /// edit only changes the title; the layout and bindings are the same for new and existing
        /// users.
        /// </summary>
        public NewUserPage(bool edit, User user)
        {
            _canClose = true;

            this.user = user;
            BindingContext = this.user;
            Title = AppResources.Title_NewUserPage;

            if (edit)
                Title = AppResources.Title_EditUserPage;

            var grid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            // Eleven fixed rows: 0 to 7 hold label and input pairs, 8 holds the calibration status
            // spanning both columns, 9 the save and delete buttons, and 10 the calibrate button.
            grid.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });
            grid.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });
            grid.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });
            grid.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });
            grid.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });
            grid.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });
            grid.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });
            grid.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });
            grid.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });
            grid.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });
            grid.RowDefinitions.Add(new Xamarin.Forms.RowDefinition { Height = ROW_HEIGHT });

            // Add two columns
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50, GridUnitType.Star) });
            // Equal star weights split the width in half between the labels and the inputs.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50, GridUnitType.Star) });


            // Add Username
            var entUser = new Entry
            {
                AutomationId = "entUser",
                Margin = new Thickness(0, 0, GUI_MARGIN, 0)
            };
            // These bindings use the default two-way mode, so typing writes straight into the User
            // object; choosing to discard only skips the database save and does not restore the
            // object's earlier values.
            entUser.SetBinding(Entry.TextProperty, "username");

            // Add Age

            var entAge = new Entry
            {
                AutomationId = "entAge",
                Placeholder = AppResources.years,
                Margin = new Thickness(0, 0, GUI_MARGIN, 0),
                Keyboard = Keyboard.Numeric
            };
            entAge.SetBinding(Entry.TextProperty, "age");
            // Add Height
            var entHeight = new Entry
            {
                AutomationId = "entHeight",
                Placeholder = "cm",
                Margin = new Thickness(0, 0, GUI_MARGIN, 0),
                Keyboard = Keyboard.Numeric
            };
            entHeight.SetBinding(Entry.TextProperty, "height");

            // Add Weight
            var entWeight = new Entry
            {
                AutomationId = "entWeight",
                Placeholder = "kg",
                Margin = new Thickness(0, 0, GUI_MARGIN, 0),
                Keyboard = Keyboard.Numeric
            };
            entWeight.SetBinding(Entry.TextProperty, "weight");

            // Add Arterial Length
            entArterialLength = new Entry
            {
                AutomationId = "entArterialLength",
                Placeholder = "cm",
                Margin = new Thickness(0, 0, GUI_MARGIN, 0),
                Keyboard = Keyboard.Numeric
            };
            entArterialLength.SetBinding(Entry.TextProperty, "arterialLength");

            // Add Sex
            var entSex = new Picker
            {
                AutomationId = "entSex",
                Title = AppResources.chooseSex,
                Margin = new Thickness(0, 0, GUI_MARGIN, 0)
            };
            // Item order must follow sex_enum, index 0 female and 1 male, because SelectedIndex is
            // bound directly to the int sex property.
            entSex.Items.Add(AppResources.female);
            entSex.Items.Add(AppResources.male);
            entSex.SetBinding(Picker.SelectedIndexProperty, "sex");
            
            // Add Smoker
            var isSmoker = new Switch
            {
                HorizontalOptions = LayoutOptions.Center,
            };
            isSmoker.SetBinding(Switch.IsToggledProperty, "isSmoker");
            
            // Add Medicated
            var isMedicated = new Switch
            {
                HorizontalOptions = LayoutOptions.Center,
            };
            isMedicated.SetBinding(Switch.IsToggledProperty, "isMedicated");

            // The Completed handlers move focus through the fields in grid order: username, age,
            // height, weight, arterial length, then the sex picker.
            entUser.Completed += (s, e) =>
            {
                entAge.Focus();
            };
            entAge.Completed += (s, e) =>
            {
                entHeight.Focus();
            };
            entHeight.Completed += (s, e) =>
            {
                entWeight.Focus();
            };
            // A second handler on height runs after the focus handler and recalculates the
            // arterial length from the new height, overwriting any value typed there earlier.
            entHeight.Completed += (s, e) =>
            {
                calcNewArtLen();
            };
            entWeight.Completed += (s, e) =>
            {
                entArterialLength.Focus();
            };
            entArterialLength.Completed += (s, e) =>
            {
                entSex.Focus();
            };
            
            grid.Children.Add(new Label { Text = AppResources.username, VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(GUI_MARGIN, 0, 0, 0) }, 0, 0);
            grid.Children.Add(entUser, 1, 0);
            grid.Children.Add(new Label { Text = AppResources.age, VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(GUI_MARGIN, 0, 0, 0) }, 0, 1);
            grid.Children.Add(entAge, 1 , 1);
            grid.Children.Add(new Label { Text = AppResources.height, VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(GUI_MARGIN, 0, 0, 0) }, 0, 2);
            grid.Children.Add(entHeight, 1, 2);
            grid.Children.Add(new Label { Text = AppResources.weight, VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(GUI_MARGIN, 0, 0, 0) }, 0, 3);
            grid.Children.Add(entWeight, 1 , 3);
            grid.Children.Add(new Label { Text = AppResources.arterialLength, VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(GUI_MARGIN, 0, 0, 0) }, 0, 4);
            grid.Children.Add(entArterialLength, 1, 4);
            grid.Children.Add(new Label { Text = AppResources.sex, VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(GUI_MARGIN, 0, 0, 0) }, 0, 5);
            grid.Children.Add(entSex, 1, 5);
            grid.Children.Add(new Label { Text = AppResources.smoker, VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(GUI_MARGIN, 0, 0, 0) }, 0, 6);
            grid.Children.Add(isSmoker, 1, 6);
            grid.Children.Add(new Label { Text = AppResources.medicated, VerticalTextAlignment = TextAlignment.Center , Margin = new Thickness(GUI_MARGIN, 0, 0, 0) }, 0, 7);
            grid.Children.Add(isMedicated, 1, 7);
            // The status label is assigned inline so that the field is available for the column
            // span here and for OnAppearing.
            grid.Children.Add(lblCalibration = new Label { VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(GUI_MARGIN, 0, 0, 0) }, 0, 8);
            Grid.SetColumnSpan(lblCalibration, 2);
            // Sets the same text that OnAppearing sets again each time the page appears.
            if (user != null)
            {
                if (user.isCalibrated)
                    lblCalibration.Text = AppResources.calibratedOn + " " + user.calibrationDate;
                else
                    lblCalibration.Text = AppResources.notCalibrated;
            }
            else
                lblCalibration.Text = AppResources.userIsNull;
            // The icon-only buttons get a text caption on iOS and a fixed width on Android; other
            // platforms get neither.
            Button btnSaveUser = new Button
            {
                Image = "ic_action_content_save.png"
            };
            btnSaveUser.Clicked += btnSaveUser_Clicked;
            if (Device.RuntimePlatform == Device.iOS)
                btnSaveUser.Text = AppResources.save;
            if (Device.RuntimePlatform == Device.Android)
                btnSaveUser.WidthRequest = BTN_WIDTH;

            Button btnDeleteUser = new Button
            {
                Image = "ic_action_delete.png"
            };
            btnDeleteUser.Clicked += btnDeleteUser_Clicked;            
            if (Device.RuntimePlatform == Device.iOS)
                btnDeleteUser.Text = AppResources.delete;
            if (Device.RuntimePlatform == Device.Android)
                btnDeleteUser.WidthRequest = BTN_WIDTH;

            // The save and delete buttons share column 1 of row 9 through a horizontal stack.
            var buttonsOnlyLayout = new StackLayout
            {
                Children = 
                {
                    btnSaveUser,
                    btnDeleteUser
                },
                Orientation = StackOrientation.Horizontal
            };

            grid.Children.Add(buttonsOnlyLayout, 1, 9);

            var btnCalibrate = new Button 
            {
                Text = AppResources.Title_CalibrationPage,
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = BTN_WIDTH_LARGE
            };
            btnCalibrate.Clicked += btnCalibrate_Clicked;

            grid.Children.Add(btnCalibrate, 1 , 10);
            
            // The ScrollView keeps all eleven 40-unit rows (440 units) reachable on short screens.
            Content = new ScrollView
            {
                Content = grid
            };
        }

        //Calculates an estimation for the arterial pressure length in cm, based on the height of the user. Data comes from FinaPres BP200SE
        void calcNewArtLen()
        {
               
            // Estimates the arterial length from height and truncates it to whole centimetres. For
            // 180 cm: 0.49667 * 180 + 18.225 = 107.63, stored as 107.
            user.arterialLength = (int)(User.ARTLEN_GAIN_LEFT * user.height + User.ARTLEN_OFFSET_LEFT);

            // When Completed fires, user.height already holds the value entered through its
            // binding. User raises no property-change notifications, so setting the binding again
            // makes the entry re-read arterialLength and show the new value.
            entArterialLength.SetBinding(Entry.TextProperty, "arterialLength");

        }

        /// <summary>
        /// Runs each time the page becomes visible, so the label picks up any change to the
        /// calibration state made while the page was hidden.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (user != null)
            {
                if (user.isCalibrated)
                    lblCalibration.Text = AppResources.calibratedOn + " " + user.calibrationDate;
                else
                    lblCalibration.Text = AppResources.notCalibrated;
            }
            else
                lblCalibration.Text = AppResources.userIsNull;
        }
        /// <summary>
        /// Nothing is written until UserValidator passes; on failure, every error message is joined
        /// into one alert, one per line, and the page stays open.
        /// </summary>
        private async void btnSaveUser_Clicked(object sender, EventArgs e)
        {
            var user = (User)BindingContext;

            var userValidator = new UserValidator();
            ValidationResult results = userValidator.Validate(user);

            if (results.IsValid)
            {
                
                // The database write is awaited first; the device receives the profile only after
                // it completes, and a 100 ms pause comes before the page is left.
                await App.Database.SaveUserAsync(user);
                if(App.bleViewModel.isConnected)
                {
                    App.bleViewModel.nautilusCom.setUserData(user.toUserData_t());
                    await Task.Delay(100);
                }
                await Navigation.PopAsync();

            }
            else
            {
                string errMsg = "";

                foreach (ValidationFailure failure in results.Errors)
                {
                    errMsg += failure.ErrorMessage + "\n";
                }
                await DisplayAlert(AppResources.Error, errMsg, AppResources.OK);
            }
        }

        private async void btnDeleteUser_Clicked(object sender, EventArgs e)
        {
            var user = (User)BindingContext;
            // Nothing changes unless the confirmation dialog returns yes.
            if (await DisplayAlert(AppResources.Warning, AppResources.Warning_deleteUser, AppResources.yes, AppResources.no))
            {
                // a deleted current user is deselected and not remembered, as the list's delete does
                if (App.bleViewModel.currentUser != null && user.ID == App.bleViewModel.currentUser.ID)
                {
                    App.bleViewModel.currentUser = null;
                    Settings.LastUser = -1;
                }

                await App.Database.DeleteUserAsync(user);

                // the empty profile overwrites the deleted current user's one on the device
                if (App.bleViewModel.IsConnected && App.bleViewModel.currentUser == null)
                {
                    App.bleViewModel.nautilusCom.setUserData(new User("").toUserData_t());
                    await Task.Delay(100); // pause between device commands
                }

                // Returns to the root of the navigation stack, not just to the previous page.
                await Navigation.PopToRootAsync();
            }
        }

        /// <summary>
        /// Sends the in-memory user to the device without writing it to the database, so unsaved
        /// edits reach the device but not the stored record. Without a connection, only an error
        /// alert is shown.
        /// </summary>
        private async void btnCalibrate_Clicked(object sender, EventArgs e)
        {
		 
            if(App.bleViewModel.isConnected)
            {
                App.bleViewModel.currentUser = (User)BindingContext;   
                // Records this user's ID in the settings as the last used user.
                Settings.LastUser = App.bleViewModel.currentUser.ID;
                App.bleViewModel.nautilusCom.setUserData(App.bleViewModel.currentUser.toUserData_t());
                await Task.Delay(100);

                (Application.Current.MainPage as MainPage).Detail = new NavigationPage(new CalibrationPage());
                // The detail has just been replaced by a new NavigationPage holding the
                // calibration page, not pushed onto this page's stack; the main page's title is
                // set to match.
                Application.Current.MainPage.Title = AppResources.Title_CalibrationPage;

            }
            else
            {
                await DisplayAlert(AppResources.Error, AppResources.Warning_noDeviceConnected, AppResources.OK);
            }
	    }
        /// <summary>
        /// Returning true marks the back press as handled, so the page stays. On the first press
        /// _canClose is true: the dialog is started, ShowConfirmDialog returns at once because it
        /// is async void, and true is returned. On yes, the flag becomes false and this method is
        /// called again; that call pops the page on the main thread and returns false, which its
        /// direct caller ignores.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (_canClose)
            {
                ShowConfirmDialog();
            }
            else
            {
                Device.BeginInvokeOnMainThread(async () => 
                {
                    await Navigation.PopAsync();
                });
            }

            return _canClose;
        }

        private async void ShowConfirmDialog()
        {
            // An answer of no leaves _canClose true, so the next back press asks again.
            bool answer = await DisplayAlert(AppResources.Warning, AppResources.Warning_discardChanges, AppResources.yes, AppResources.no);
            if (answer)
            {
                _canClose = false;
                OnBackButtonPressed();
            }
        }
    }
}
