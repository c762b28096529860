/*
 * Builds a page that lists third-party libraries, with one row per library showing its name and
 * two buttons that open the library's license or homepage outside the app. The constructor first
 * builds the item list, then a row template in which each button gets its target address through a
 * ClassId binding. The two click handlers read that ClassId back and pass it to Device.OpenUri.
 * The list view is the page's only content.
 */
using System;
using Xamarin.Forms;
using System.Collections.Generic;

namespace Nautilus
{
	public class CreditPage : ContentPage
	{
		/// <summary>
		/// Assigned once in the constructor and used there as the page content.
		/// </summary>
		ListView lvLibraries;

		public CreditPage()
		{
			Title = AppResources.Title_CreditPage;

			// Rows appear in this order because the list is used as the ItemsSource unchanged.
			var libs = new List<Library>
			{
				new Library("Acr.Support", "https://opensource.org/licenses/ms-pl.html", "https://github.com/aritchie/support"),
				new Library("Acr.UserDialogs", "https://github.com/aritchie/userdialogs/blob/master/LICENSE.md", "https://github.com/aritchie/userdialogs"),
				new Library("AndHUD", "https://github.com/Redth/AndHUD/blob/master/LICENSE.md", "https://github.com/Redth/AndHUD"),
				new Library("BTProgressHUD", "https://github.com/nicwise/BTProgressHUD/blob/master/LICENSE", "https://github.com/nicwise/BTProgressHUD"),
				new Library("FluentValidation", "https://github.com/JeremySkinner/FluentValidation/blob/master/License.txt", "https://github.com/JeremySkinner/fluentvalidation"),
				new Library("Fody", "https://github.com/Fody/Fody/blob/master/License.txt", "https://github.com/Fody/Fody"),
				new Library("FreshEssentials", "https://github.com/XAM-Consulting/FreshEssentials/blob/master/LICENSE", "https://github.com/XAM-Consulting/FreshEssentials"),
				new Library("NUnit", "http://nunit.org/nuget/license.html", "http://nunit.org/"),
				new Library("OxyPlot", "https://raw.githubusercontent.com/oxyplot/oxyplot/master/LICENSE", "http://www.oxyplot.org/"),
				new Library("PCLStorage", "https://github.com/dsplaisted/PCLStorage/blob/master/LICENSE", "https://github.com/dsplaisted/PCLStorage"),
				new Library("Plugin.BLE", "https://github.com/xabre/xamarin-bluetooth-le/blob/master/LICENSE", "https://github.com/xabre/xamarin-bluetooth-le"),
				new Library("Plugin.CurrentActivity", "https://github.com/jamesmontemagno/Xamarin.Plugins/blob/master/LICENSE.md", "https://github.com/jamesmontemagno/Xamarin.Plugins"),
				new Library("Plugin.Permissions", "https://raw.githubusercontent.com/jamesmontemagno/PermissionsPlugin/master/LICENSE", "https://github.com/jamesmontemagno/PermissionsPlugin"),
				new Library("PropertyChanged.Fody", "https://github.com/Fody/PropertyChanged/blob/master/license.txt", "https://github.com/Fody/PropertyChanged"),
				new Library("SkiaSharp", "https://github.com/mono/SkiaSharp/blob/master/LICENSE.md", "https://github.com/mono/SkiaSharp"),
				new Library("Splat", "https://github.com/reactiveui/splat/blob/develop/LICENSE", "https://github.com/reactiveui/splat"),
				new Library("sqlite-net-pcl", "https://github.com/praeclarum/sqlite-net/blob/master/LICENSE.md", "https://github.com/praeclarum/sqlite-net"),
				new Library("SQLitePCLRaw", "https://github.com/ericsink/SQLitePCL.raw/blob/master/LICENSE.TXT", "https://github.com/ericsink/SQLitePCL.raw"),
				new Library("Xam.Plugins.Settings", "https://github.com/jamesmontemagno/SettingsPlugin/blob/master/LICENSE", "https://github.com/jamesmontemagno/SettingsPlugin")
			};

			lvLibraries = new ListView
			{
				ItemsSource = libs,
				Margin = new Thickness(10),
				AutomationId = "libraries",
				ItemTemplate = new DataTemplate(() =>
				{
					var lbl = new Label { VerticalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.StartAndExpand, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
					// Binds the label text to the path "name" on the row's item.
					lbl.SetBinding(Label.TextProperty, "name");

					var btnLicense = new Button { Text = AppResources.license, FontSize = 10 };
					btnLicense.Clicked += btnLicense_Clicked;
					// ClassId stores the row's license address, so the shared click handler can
					// tell which row was tapped without reaching the item itself.
					btnLicense.SetBinding(ClassIdProperty, "license");

					var btnHomepage = new Button { Text = AppResources.homepage, FontSize = 10 };
					btnHomepage.Clicked += btnHomepage_Clicked;
					// Same pattern as the license button, but binding the homepage address.
					btnHomepage.SetBinding(ClassIdProperty, "homepage");

					// The label's StartAndExpand takes the free width, which pushes the two
					// buttons to the end of the row.
					var sl = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand };
					sl.Children.Add(lbl);
					sl.Children.Add(btnLicense);
					sl.Children.Add(btnHomepage);

					return new ViewCell { View = sl };

				})
			};

			Content = lvLibraries;
		}
		
		void btnLicense_Clicked(object sender, EventArgs e)
		{
			// The sender is the tapped button. Its ClassId, set by the binding above, is parsed
			// into a Uri and handed to the platform to open.
			Device.OpenUri(new Uri((sender as Button).ClassId));
		}

		void btnHomepage_Clicked(object sender, EventArgs e)
		{
			// Same body as the license handler; which address opens depends only on the path the
			// button was bound to.
			Device.OpenUri(new Uri((sender as Button).ClassId));
		}
	}
}
