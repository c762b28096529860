/*
 * Builds a localized, read-only information screen as a tabbed page with four tabs, one per
 * measured parameter. Each tab shows a heading, explanatory text, figures with captions and source
 * credits, and advice on improving the value. All text comes from AppResources, so the displayed
 * language follows whatever culture those resources resolve to. The constructor first creates
 * every label, then builds each tab as a scrolling vertical stack. The order of each Children
 * initializer is the top-to-bottom order on screen.
 */
using System;
using Xamarin.Forms;
using SkiaSharp;

namespace Nautilus
{
	/// <summary>
	/// As a TabbedPage, the order of the Children.Add calls in the constructor fixes the order of
	/// the tabs.
	/// </summary>
	public class ParameterPage : TabbedPage
	{
		public ParameterPage()
		{
			// This title belongs to the tabbed page as a whole, shown when it is pushed onto
			// navigation. Each tab sets its own title further down.
			Title = AppResources.Title_ParameterPage;
			// Large is used for tab headings, Medium for body and caption text, and Micro for
			// source credits. GetNamedSize maps these names to a platform-specific size, so the
			// absolute sizes differ between platforms.
			var vt_long = new Label //Langdefintion und Darstellung VELOCITY TIME INTEGRAL
			{
				Text = AppResources.VT_long,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				HorizontalOptions = LayoutOptions.Center,
				HorizontalTextAlignment = TextAlignment.Center,
			};
			var vt_description = new Label
			{
                Text = AppResources.VT_description,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			};

			var vt_improve = new Label
			{
				Text = AppResources.VT_improve,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			};
			var vt_fig1 = new Label
			{
				Text = AppResources.VT_fig1,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			};
			// Source credits are centered and use the smallest named size, so they read as a small
			// note next to the figure they belong to.
			var vt_source1 = new Label
			{
                Text = AppResources.VT_source1,
				FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
				HorizontalTextAlignment = TextAlignment.Center,
			};
			var vt_fig2 = new Label
			{
                Text = AppResources.VT_fig2,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			};
			var vt_source2 = new Label
			{
                Text = AppResources.VT_source2,
				FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
				HorizontalTextAlignment = TextAlignment.Center,
			};

			// Every tab gets its own heading label even though all four share the howToImprove
			// text. A Xamarin.Forms view can have only one parent, so one instance cannot sit in
			// several stacks at once.
			var vt_headline3 = new Label
			{
				Text = AppResources.howToImprove,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
			};

			// The SDNN labels follow the same pattern as the first tab: a Large centered heading,
			// Medium body and caption text, and Micro centered credits.
			var SDNN_long = new Label //Langdefintion und Darstellung SDNN
			{
				Text = AppResources.SDNN_long,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				HorizontalOptions = LayoutOptions.Center,
				HorizontalTextAlignment = TextAlignment.Center,
			};
			var SDNN_description = new Label //Langdefintion und Darstellung SDNN
			{
				Text = AppResources.SDNN_description,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),

			};

			var SDNN_improve = new Label
			{
				Text = AppResources.SDNN_improve,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			};
			var SDNN_fig1 = new Label
			{
				Text = AppResources.SDNN_fig1,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			};
			var SDNN_src1 = new Label
			{
				Text = AppResources.SDNN_source1,
				FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
				HorizontalTextAlignment = TextAlignment.Center,
			};
			var SDNN_fig2 = new Label
			{
				Text = AppResources.SDNN_fig2,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			};
			var SDNN_source2 = new Label
			{
				Text = AppResources.SDNN_source2,
				FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
				HorizontalTextAlignment = TextAlignment.Center,
			};

			var SDNN_headline3 = new Label
			{
				Text = AppResources.howToImprove,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
			};

			// The AE tab has a single figure, so only one caption label and one credit label are
			// prepared for it.
			var ae_long = new Label //Langdefintion und Darstellung AE
			{
				Text = AppResources.AE_long,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				HorizontalOptions = LayoutOptions.Center,
				HorizontalTextAlignment = TextAlignment.Center,
			};
			var ae_description = new Label //Langdefintion und Darstellung AE
			{
				Text = AppResources.AE_description,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),

			};

			var ae_improve = new Label
			{
				Text = AppResources.AE_improve,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			};
			var ae_fig = new Label
			{
				Text = AppResources.AE_fig,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			};
			var ae_source = new Label
			{
				Text = AppResources.AE_source,
				FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
				HorizontalTextAlignment = TextAlignment.Center,
			};
			var ae_headline3 = new Label
			{
				Text = AppResources.howToImprove,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
			};

			// The PWV tab prepares one caption and two credit labels for its two images.
			var pwv_long = new Label //Langdefintion und Darstellung PWV
			{
				Text = AppResources.PWV_long,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				HorizontalOptions = LayoutOptions.Center,
				HorizontalTextAlignment = TextAlignment.Center,
			};
			var pwv_description = new Label //Langdefintion und Darstellung PWV
			{
				Text = AppResources.PWV_description,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),

			};

			var pwv_improve = new Label
			{
				Text = AppResources.PWV_improve,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			};
			var pwv_fig = new Label
			{
				Text = AppResources.PWV_fig,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			};
			var pwv_source1 = new Label
			{
				Text = AppResources.PWV_source1,
				FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
				HorizontalTextAlignment = TextAlignment.Center,
			};
			var pwv_source2 = new Label
			{
				Text = AppResources.PWV_source2,
				FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
				HorizontalTextAlignment = TextAlignment.Center,
			};
			var pwv_headline3 = new Label
			{
				Text = AppResources.howToImprove,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
			};

			// The ScrollView is needed because the stacked text and images can be taller than the
			// screen. Without it, the StackLayout would be cut off at the bottom. Thickness(10,
			// 10) gives 10 units on the left and right and 10 on the top and bottom, so text does
			// not touch the screen edges. ImageSource.FromFile takes a bare file name, so vt1.png
			// and vt2.jpg must be bundled with each platform's app.
			Children.Add(new ContentPage()
			{
				Title = AppResources.VT,
				Icon = "ic_info_outline_black_24dp.png",
				Content = new ScrollView()
				{
					Content = new StackLayout
					{
						Children =
							{
								vt_long, vt_description,
								new Image()
								{
									Source = ImageSource.FromFile("vt1.png")
								},
								vt_source1,
								vt_fig1,
								new Image() // Bild zur GF1K
									{
										Source = ImageSource.FromFile("vt2.jpg")
									},
								vt_fig2,
								vt_headline3, vt_improve
							},

						Margin = new Thickness(10, 10)
					}
				}
			});

			// This tab has the same structure as the first: heading, description, first figure,
			// its caption, second figure, its caption, and the improvement section last.
			Children.Add(new ContentPage()
			{
				Title = AppResources.SDNN,
				Icon = "ic_info_outline_black_24dp.png",
				Content = new ScrollView()
				{
					Content = new StackLayout
					{
						Children =
							{
								SDNN_long, SDNN_description,
								new Image() //Bild zu SDNN
									{
										Source = ImageSource.FromFile("sdnn1.png")
									},
                                SDNN_fig1,

                                new Image() //Bild zu SDNN
                                    {
                                      Source = ImageSource.FromFile("sdnn2.jpg")
                                },
								SDNN_fig2,
								SDNN_headline3, SDNN_improve
							},

						Margin = new Thickness(10, 10)
					}
				}

			});

			// This is the shortest tab: one figure and its caption sit between the description and
			// the improvement section. All four tabs use the same info icon file.
			Children.Add(new ContentPage()
			{
				Title = AppResources.AE,
				Icon = "ic_info_outline_black_24dp.png",
				Content = new ScrollView()
				{
					Content = new StackLayout
					{
						Children =
						{

							ae_long , ae_description,
							new Image() //Bild zu AE
							{
								Source = ImageSource.FromFile("ae.png")
							},
							ae_fig,
							ae_headline3, ae_improve
						},

						Margin = new Thickness(10, 10)
					}
				}



			});

			// Both images come first, one directly after the other. They are followed by one
			// credit, then the caption, then the improvement heading and text.
			Children.Add(new ContentPage()
			{
				Title = AppResources.PWV,
				Icon = "ic_info_outline_black_24dp.png",
				Content = new ScrollView()
				{
					Content = new StackLayout
					{
						Children =
						{
							pwv_long, pwv_description, 
							new Image() //Bild zu PWV
									{
										Source = ImageSource.FromFile("pwv1.jpg")},
							new Image() //Bild zu PWV
									{
										Source = ImageSource.FromFile("pwv2.png")},
							pwv_source2, pwv_fig, pwv_headline3, 
							pwv_improve,
						},

						Margin = new Thickness(10, 10)
					}
				}


			});
		}
	}
}
