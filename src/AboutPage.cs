/*
 * Builds a scrolling page that shows a measurement note, two images, a gray rule, a row with the
 * app version, a row with the firmware version, a second rule and a credits label. Tapping the
 * credits label pushes CreditPage onto the page's navigation stack. Every text is read once in the
 * constructor.
 */
using System;
using Xamarin.Forms;

namespace Nautilus
{
    // PAGE with INFO
    public class AboutPage : ContentPage
	{
		public AboutPage()
		{
			Title = AppResources.Title_AboutPage;
			var appVersion = new Label
			{
				Text = AppResources.appVersion
			};
			var appVersionNumber = new Label
			{
				Text = $"{AppResources._VERSION}"
			};
			var fwVersion = new Label
			{
				Text = AppResources.fwVersion
            };
			// The firmware version is read through the shared App.bleViewModel when the page is
			// built. A later change appears only on a newly built AboutPage.
			var fwVersionNumber = new Label
			{
                Text = $"{App.bleViewModel.nautilusCom.getFirmwareVersion()}"
            };

			var lblMeasurementInfo = new Label
			{
				Text = AppResources.measurementInfo,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			};

			var lblCredits = new Label
			{
				Text = AppResources.Title_CreditPage,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			};

			// The tap recognizer is what makes the credits label, otherwise plain text, react to a
			// tap.
			var tapGestureRecognizer = new TapGestureRecognizer();
			tapGestureRecognizer.Tapped += (s, e) => {
				OnLabelClicked();
			};
			lblCredits.GestureRecognizers.Add(tapGestureRecognizer);

			var bw = new BoxView
			{
				HeightRequest = 1,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Color = Color.Gray,
			};

			var bw2 = new BoxView
			{
				HeightRequest = 1,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Color = Color.Gray,
			};

			// The ScrollView lets the images and text run past the screen height.
			Content = new ScrollView()
			{
				Content = new StackLayout
				{
					Children =
					{
						lblMeasurementInfo,
						new Image
						{
							Source = ImageSource.FromFile("MobileDemo_front_sw_small.jpg")
						},
						new Image //Bild für Elektrodenanschluss
						{
							Source = ImageSource.FromFile("MobileDemo_back_sw_small.jpg")
						},
						bw, new StackLayout{
							Children =
							{
								appVersion, appVersionNumber
							},
							Orientation = StackOrientation.Horizontal
						}, new StackLayout { Children = { fwVersion, fwVersionNumber }, Orientation = StackOrientation.Horizontal }, bw2,lblCredits,
					},

					Margin = new Thickness(10, 10)
				}
			};
		}
		private async void OnLabelClicked()
		{
			// PushAsync needs the page to be hosted in a NavigationPage. The handler is async
			// void, so the tap returns while the push is still running.
			await Navigation.PushAsync(new CreditPage());
		}
	}
}
