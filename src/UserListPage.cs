/*
 * Shows a searchable list of stored users with edit and delete buttons on each row, plus a toolbar
 * button for adding a user. Selecting a row loads that user from App.Database and makes it
 * App.bleViewModel.currentUser. It then loads measurements, saves the user's ID in
 * Settings.LastUser, sends the user's data to the device if connected, and replaces the app's main
 * page. Each row's buttons hold the user ID in ClassId, and the click handlers parse it back to
 * fetch the user. The list is refilled each time the page appears and after a delete.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Plugin.Settings;


namespace Nautilus
{
    /// <summary>
    /// user list page for changing users
    /// </summary>
	public class UserListPage : ContentPage
    {
        /// <summary>
        /// ItemsSource is set in OnAppearing and after a delete; SelectedItem changes, whether from
        /// a tap or from the search, run the ItemSelected handler.
        /// </summary>
        private ListView lvUserlist;
        private SearchBar sbSearch;

        public UserListPage()
        {
            Title = AppResources.Title_UserListPage;

            ToolbarItem btnAddUser = new ToolbarItem { Text = AppResources.addUser };
            if (Device.RuntimePlatform == Device.Android)
                btnAddUser.Icon = "ic_person_add_white_24dp.png";
            btnAddUser.Clicked += btnAddUser_Clicked;
            ToolbarItems.Add(btnAddUser);

            lvUserlist = new ListView()
            {
                AutomationId = "userlist",
                ItemTemplate = new DataTemplate(() =>
                {
                    Label lblUserName = new Label { VerticalTextAlignment = TextAlignment.Center };
                    lblUserName.HorizontalOptions = LayoutOptions.StartAndExpand;
                    lblUserName.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                    lblUserName.SetBinding(Label.TextProperty, "username");

                    Button btnDelete = new Button { };
                    if (Device.RuntimePlatform == Device.iOS)
                        btnDelete.Text = AppResources.delete;
                    if (Device.RuntimePlatform == Device.Android)
                        btnDelete.Image = "ic_action_delete.png";
                    btnDelete.Clicked += btnDelete_Clicked;
                    // ClassId receives the row's ID as text, for example 7 becomes "7", which
                    // btnDelete_Clicked turns back into a number with Int32.Parse.
                    btnDelete.SetBinding(ClassIdProperty, "ID");

                    Button btnEdit = new Button { };
                    if (Device.RuntimePlatform == Device.iOS)
                        btnEdit.Text = AppResources.edit;
                    if (Device.RuntimePlatform == Device.Android)
                        btnEdit.Image = "ic_action_edit.png";
                    btnEdit.Clicked += btnEdit_Clicked;
                    btnEdit.SetBinding(ClassIdProperty, "ID");

                    StackLayout slRow = new StackLayout { Orientation = StackOrientation.Horizontal };
                    slRow.HorizontalOptions = LayoutOptions.FillAndExpand;
                    slRow.Children.Add(lblUserName);
                    slRow.Children.Add(btnEdit);
                    slRow.Children.Add(btnDelete);

                    return new ViewCell { View = slRow };
                })
            };

            // bind a handler to the event of selecting an item so the main view can be loaded with it
            lvUserlist.ItemSelected += async (sender, e) =>
            {
                // Selection can become null, for instance when a search finds no one, and then
                // nothing is loaded.
                if (e.SelectedItem == null)
                    return;
            // The user is read again from the database by ID instead of using the bound row
            // object.
            App.bleViewModel.currentUser = await App.Database.GetUserAsync((e.SelectedItem as User).ID);
                await App.loadMeasurements();
                Settings.LastUser = App.bleViewModel.currentUser.ID;

                // initialize user on device
                if (App.bleViewModel.IsConnected)
                {
                    App.bleViewModel.nautilusCom.setUserData(App.bleViewModel.currentUser.toUserData_t());
                    // Waits 100 ms after the device command before leaving this page.
                    await Task.Delay(100);
                }
            
                // Replaces the root page instead of pushing, so the main view becomes the new
                // root.
                Application.Current.MainPage = new MainPage();
            };

            // adding elements to layout
            sbSearch = new SearchBar { SearchCommand = new Command(async () =>
            {
                // A name that is not found selects no one and leaves the current user as it is.
                User found = await App.Database.GetUserByNameAsync(sbSearch.Text);
                // Assigning SelectedItem raises the ItemSelected handler above, so a match is
                // treated like tapping that row.
                lvUserlist.SelectedItem = found; // set selected item if found
            }) };
            if (Device.RuntimePlatform == Device.Android)
            {
                sbSearch.HorizontalOptions = LayoutOptions.FillAndExpand;
            }
            StackLayout slContent = new StackLayout();
            slContent.Children.Add(sbSearch);
            slContent.Children.Add(lvUserlist);
            slContent.Margin = new Thickness(10);
            Content = slContent;
        }

        private async void btnEdit_Clicked(object sender, EventArgs e)
        {
            // Int32.Parse throws if ClassId is not numeric; the binding on btnEdit fills it with
            // the row's ID.
            User user = await App.Database.GetUserAsync(Int32.Parse((sender as Button).ClassId));
            // Edit passes true and the stored user, while the add button passes false and a new
            // User.
            await Navigation.PushAsync(new NewUserPage(true, user));
        }

        private async void btnDelete_Clicked(object sender, EventArgs e)
        {
            User user = await App.Database.GetUserAsync(Int32.Parse((sender as Button).ClassId));
            // The warning text is followed by the user's name in parentheses.
            bool answer = await DisplayAlert(AppResources.Warning, AppResources.Warning_deleteUser + " (" + user.username + ")", AppResources.yes, AppResources.no);
            if (answer == true)
            {
                // if user being deleted is current user... 
                if(App.bleViewModel.currentUser != null)
                    if(user.ID == App.bleViewModel.currentUser.ID)
                    {
                        // deselect user
                        App.bleViewModel.currentUser = null;
                        // LastUser is set to -1 when the deleted user was the current one.
                        Settings.LastUser = -1;
                    }

                // The delete happens after the ID comparison, so the current user is cleared
                // first.
                await App.Database.DeleteUserAsync(user);

                // tell nautilus to delete its user, when it was the current one
                // currently just invalid User
                if (App.bleViewModel.IsConnected && App.bleViewModel.currentUser == null)
                {
                    // currentUser is also null when no user was selected before the delete, so the
                    // empty User("") is sent in that case as well.
                    User invalid = new User("");
                    App.bleViewModel.nautilusCom.setUserData(invalid.toUserData_t());
                    await Task.Delay(100); // pause between device commands
                }

                // refresh view
                lvUserlist.ItemsSource = null;
                // The list is cleared and then reloaded from the database so the removed user's
                // row disappears.
                lvUserlist.ItemsSource = await App.Database.GetUsersAsync();
            }
        }

        protected async override void OnAppearing()
        {
            // OnAppearing runs again when returning from NewUserPage, so added or edited users
            // show up.
            base.OnAppearing();
            // set list items
            lvUserlist.ItemsSource = await App.Database.GetUsersAsync();
        }

        private async void btnAddUser_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new NewUserPage(false, new User()));
        }
    }
}
