using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Nautilus
{
    /// <summary>
    /// The root page: a menu of the top-level pages, with the measurement page as the detail at
    /// start.
    /// </summary>
    public class MainPage : MasterDetailPage
    {
        ListView menu;

        public MainPage()
        {
            // List order is menu order; each TargetType needs a public parameterless constructor,
            // since OnItemSelected creates it through Activator.CreateInstance.
            var items = new List<MasterPageItem>
            {
                new MasterPageItem { Title = AppResources.Title_DisplayPage, TargetType = typeof(DisplayPage) },
                new MasterPageItem { Title = AppResources.Title_RecordingPage, TargetType = typeof(RecordingPage) },
                new MasterPageItem { Title = AppResources.Title_HistoryPage, TargetType = typeof(HistoryPage) },
                new MasterPageItem { Title = AppResources.Title_UserListPage, TargetType = typeof(UserListPage) },
                new MasterPageItem { Title = AppResources.Title_DevicesPage, TargetType = typeof(DevicesPage) },
                new MasterPageItem { Title = AppResources.Title_CalibrationPage, TargetType = typeof(CalibrationPage) },
                new MasterPageItem { Title = AppResources.Title_SettingsPage, TargetType = typeof(SettingsPage) },
                new MasterPageItem { Title = AppResources.Title_ParameterPage, TargetType = typeof(ParameterPage) },
                new MasterPageItem { Title = AppResources.Title_AboutPage, TargetType = typeof(AboutPage) }
            };
            menu = new ListView
            {
                ItemsSource = items,
                ItemTemplate = new DataTemplate(() =>
                {
                    var cell = new TextCell();
                    // "Title" binds by name to MasterPageItem.Title, so renaming that property
                    // needs this string changed too.
                    cell.SetBinding(TextCell.TextProperty, "Title");
                    return cell;
                })
            };
            menu.ItemSelected += OnItemSelected;

            // MasterDetailPage requires a Title on the Master page and throws without one.
            Master = new ContentPage { Title = "Menu", Content = menu };
            Detail = new NavigationPage(new DisplayPage());
        }

        void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem is MasterPageItem item)
            {
                // Each selection builds a new page inside a new navigation stack.
                Detail = new NavigationPage((Page)Activator.CreateInstance(item.TargetType));
                // Clearing lets the same item be chosen again; the resulting null selection fails
                // the check above and is ignored.
                menu.SelectedItem = null;
                IsPresented = false;
            }
        }
    }
}
