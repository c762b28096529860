/*
 * Builds a scrolling settings screen whose switches and pickers read their starting state from
 * Settings and write each change straight back to it. General options (real-time, region) and
 * history options (logging, demo data, timeframe, graph) sit in separate stacks split by a gray
 * line, followed by an export button and a live connection-speed label. A timer ticking every
 * REFRESH_TIME milliseconds copies nautilusCom.kbps into that label, and the constructor zeroes
 * kbps first. The export handler checks storage permission, then loads CSV rows from App.Database
 * and hands them to CSVFile, disabling the button while that work runs.
 */
using Acr.UserDialogs;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Nautilus
{
	public class SettingsPage : ContentPage
	{
        /// <summary>
        /// Timer interval in milliseconds, so the speed label updates about ten times a second.
        /// </summary>
        private const int REFRESH_TIME = 100;

        /// <summary>
        /// A field so that OnTimerTick can rewrite its text on each tick.
        /// </summary>
        private Label lblConnectionSpeed;
        /// <summary>
        /// A field because the export lambdas toggle its IsEnabled after the click handler has
        /// already moved on.
        /// </summary>
        private Button btnExport;

        public SettingsPage()
		{
            // Zeroed before the timer starts, so the label begins at 0 rather than whatever value
            // kbps held when the page was built.
            App.bleViewModel.nautilusCom.kbps = 0;

            Title = AppResources.Title_SettingsPage;

            lblConnectionSpeed = new Label
            {
                Text = "0 kbit/s"
            };

            // The timer runs while the page is on screen, and again whenever it reappears.
            UIHelper.startTimerOnScreen(this, TimeSpan.FromMilliseconds(REFRESH_TIME), OnTimerTick);


            var lblGeneralSettings = new Label
            {
                Text = AppResources.setting_general,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontAttributes = FontAttributes.Bold,
                VerticalTextAlignment = TextAlignment.Center
            };

            var lblRealTime = new Label
            {
                Text = AppResources.setting_realTime,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center
            };

            // IsToggled is set before the Toggled handler is attached, so loading the stored value
            // does not write it back to Settings.
            var swiRealTime = new Switch
            {
                IsToggled = Settings.RealTime
            };

            swiRealTime.Toggled += SwiRealTime_Toggled;

            var layoutRealTime = new StackLayout
            {
                Children =
                {
                    lblRealTime,
                    swiRealTime
                },
                Orientation = StackOrientation.Horizontal
            };

            var lblRegion = new Label
            {
                Text = AppResources.setting_region,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center
            };

            var picRegion = new CustomPicker
            {
                AutomationId = "picRegion",
                Title = AppResources.setting_region,
                SelectedItem = 1,
                SelectedIndex = 1
            };

            // The order of these Add calls defines the stored index: Europe is 0 and Africa 1, up
            // to South America at 5; reordering them would change the meaning of every saved
            // Region value.
            picRegion.Items.Add(AppResources.region_Europe);
            picRegion.Items.Add(AppResources.region_Africa);
            picRegion.Items.Add(AppResources.region_Asia);
            picRegion.Items.Add(AppResources.region_Australia);
            picRegion.Items.Add(AppResources.region_NorthAmerica);
            picRegion.Items.Add(AppResources.region_SouthAmerica);

            // Replaces the preset SelectedIndex of 1 with the saved setting; the change handler is
            // attached only afterwards, so this assignment is not saved again.
            picRegion.SelectedIndex = Settings.Region;
            picRegion.SelectedIndexChanged += PicRegion_SelectedIndexChanged;

            var layoutRegion = new StackLayout
            {
                Children =
                {
                    lblRegion,
                    picRegion
                },
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(0, 0, 10, 0)
            };

            var layout_generalLayout = new StackLayout
            {
                Children =
                {
                    lblGeneralSettings,
                    layoutRealTime,
                    layoutRegion
                }
            };


            var lblHistorySettings = new Label
            {
                Text = AppResources.setting_history,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontAttributes = FontAttributes.Bold,
                VerticalTextAlignment = TextAlignment.Center
            };


            var lblLogging = new Label
            {
                Text = AppResources.setting_logging,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center
            };

            var swiLogging = new Switch
            {
                IsToggled = Settings.Logging
            };

            swiLogging.Toggled += SwiLogging_Toggled;

            var layoutLogging = new StackLayout
            {
                Children =
                {
                    lblLogging,
                    swiLogging
                },
                Orientation = StackOrientation.Horizontal
            };


            var lblDemoData = new Label
            {
                Text = AppResources.setting_demodata,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center
            };

            var swiDemoData = new Switch
            {
                IsToggled = Settings.DemoData
            };

            swiDemoData.Toggled += SwiDemoData_Toggled;

            var layoutDemoData = new StackLayout
            {
                Children =
                {
                    lblDemoData,
                    swiDemoData
                },
                Orientation = StackOrientation.Horizontal
            };


            var picAxis = new CustomPicker
            {
                AutomationId = "picAxis",
                Title = AppResources.setting_timeframe
            };

            // Stored as an index into this list; for example, choosing the third item, hour, saves
            // Timeframe as 2.
            picAxis.Items.Add(AppResources.minute);
            picAxis.Items.Add(AppResources.minute_10);
            picAxis.Items.Add(AppResources.hour);
            picAxis.Items.Add(AppResources.day);
            picAxis.Items.Add(AppResources.week);
            picAxis.Items.Add(AppResources.month);

            picAxis.SelectedIndex = Settings.Timeframe;
            picAxis.SelectedIndexChanged += PicAxis_SelectedIndexChanged;


            var lblTimeFrame = new Label
            {
                Text = AppResources.setting_timeframe,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center
            };

            var layoutTimeFrame = new StackLayout
            {
                Children =
                {
                    lblTimeFrame,
                    picAxis
                },
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(0, 0, 10, 0)
            };

            var picGraph = new CustomPicker
            {
                AutomationId = "picGraph",
                Title = AppResources.setting_graph,

            };

            // Three graph kinds, indexed 0 to 2 in this order, and Settings.Graph holds that
            // index.
            picGraph.Items.Add(AppResources.graph_BPval);
            picGraph.Items.Add(AppResources.graph_BPtendency);
            picGraph.Items.Add(AppResources.graph_PWVtendency);

            picGraph.SelectedIndex = Settings.Graph;
            picGraph.SelectedIndexChanged += PicGraph_SelectedIndexChanged;

            var lblGraph = new Label
            {
                Text = AppResources.setting_graph,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center
            };

            var layoutGraph = new StackLayout
            {
                Children =
                {
                    lblGraph,
                    picGraph
                },
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(0, 0, 10, 0)
            };

            var layout_history = new StackLayout
            {
                Children =
                {
                    lblHistorySettings,
                    layoutLogging,
                    layoutDemoData,
                    layoutTimeFrame,
                    layoutGraph
                }
            };

            // Wraps only the general stack; with layout_absolute2, this forms the two sections
            // that the outer stack places on either side of line3.
            var layout_absolute = new StackLayout
            {
                 Children =
                {
                    layout_generalLayout
                }
            };

            var line3 = new BoxView
            {
                HeightRequest = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Color = Color.Gray
            };

            var line5 = new BoxView
            {
                HeightRequest = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Color = Color.Gray
            };

            var layout_absolute2 = new StackLayout
            {
                Children =
                {
                    layout_history
                }
            };

            btnExport = new Button
            {
                Text = AppResources.export,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            btnExport.Clicked += btnExport_Clicked;

            // The separator and export button are appended after construction, so they appear
            // below the history settings inside the second section.
            layout_absolute2.Children.Add(line5);

            layout_absolute2.Children.Add(btnExport);

            // The ScrollView lets the settings scroll when they are taller than the screen, and
            // the speed label comes last, under the export button.
            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        layout_absolute,
                        line3,
                        layout_absolute2,
                        lblConnectionSpeed,
                    },
                    Margin = 10
                }
            };

		}

        /// <summary>
        /// Asks for storage permission if needed, then reads the CSV rows from the database and
        /// writes them to a file. A failure shows an error and leaves the button enabled.
        /// </summary>
        private async void btnExport_Clicked(object sender, EventArgs e)
        {
            // Declared outside the lambdas; each export branch assigns it from the database before
            // writing.
            var data = new List<CSVData>();

            var file = new CSVFile();

            try
            {
                // When storage permission is already granted, the export runs at once; otherwise
                // the user is asked first, with a rationale alert when the platform says one
                // should be shown.
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);
                if (status != PermissionStatus.Granted)
                {
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Storage))
                    {
                        await UserDialogs.Instance.AlertAsync(AppResources.Warning_storagePermission, AppResources.Warning, AppResources.OK);
                    }

                    var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Storage);
                    //Best practice to always check that the key exists
                    if (results.ContainsKey(Permission.Storage))
                        status = results[Permission.Storage];

                    // If the request result lacked the Storage key, status still holds the earlier
                    // non-granted value and the method returns without exporting.
                    if (status == PermissionStatus.Granted)
                    {
                        // The work is queued on the main thread, so this handler returns before
                        // the export finishes; the outer catch does not see failures inside the
                        // lambda, which is why the lambda has its own try/catch.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            // Disabled during the export so a second tap cannot start another one;
                            // it is re-enabled after the try/catch whether the export succeeded or
                            // not.
                            btnExport.IsEnabled = false;

                            try
                            {
                                UserDialogs.Instance.Toast(AppResources.Info_exporting);
                                data = await App.Database.GetCSVDataAsync();
                                await file.writeFile(data);
                                UserDialogs.Instance.Toast(AppResources.Info_exported);
                            }
                            catch (Exception)
                            {
                                // The second argument is the display time in milliseconds, so the
                                // error shows for two seconds.
                                UserDialogs.Instance.ShowError(AppResources.Error, 2000);
                            }

                            btnExport.IsEnabled = true;
                        });
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    // Same export steps as the granted branch above, reached without any
                    // permission prompt.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        btnExport.IsEnabled = false;

                        try
                        {
                            UserDialogs.Instance.Toast(AppResources.Info_exporting);
                            data = await App.Database.GetCSVDataAsync();

                            await file.writeFile(data);
                            UserDialogs.Instance.Toast(AppResources.Info_exported);
                        }
                        catch (Exception)
                        {
                            UserDialogs.Instance.ShowError(AppResources.Error, 2000);
                        }
                        btnExport.IsEnabled = true;
                    });
                }
            }
            catch (Exception)
            {
                // Catches failures in the permission check or request, which happen before any
                // export work is queued.
                UserDialogs.Instance.ShowError(AppResources.Error, 2000);
            }
        }

        private void PicAxis_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The sender is the picker that raised the event; its index is saved as-is, and its
            // meaning comes from the order in which the items were added above.
            Settings.Timeframe = (sender as Picker).SelectedIndex;
        }

        private void PicGraph_SelectedIndexChanged(object sender, EventArgs e)
        {
            Settings.Graph = (sender as Picker).SelectedIndex;
        }

        private void PicRegion_SelectedIndexChanged(object sender, EventArgs e)
        {
            Settings.Region = (sender as Picker).SelectedIndex;
        }

        /// <summary>
        /// e.Value is the switch's new state, written straight to Settings with no further checks.
        /// </summary>
        private void SwiRealTime_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.RealTime = e.Value;
        }

        private void SwiLogging_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.Logging = e.Value;
        }

        private void SwiDemoData_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.DemoData = e.Value;
        }

        /// <summary>
        /// Called every REFRESH_TIME milliseconds while the page is shown; it returns true on every
        /// tick, so it never asks for the timer to stop.
        /// </summary>
        private bool OnTimerTick()
        {
            // kbps is updated by nautilusCom; this page only resets it to 0 in the constructor and
            // displays it here.
            lblConnectionSpeed.Text = App.bleViewModel.nautilusCom.kbps + " kbit/s";
            
            return true;
        }
    }
}
