/*
 * Shows live data from a connected device: two signal canvases drawn by a SignalPainter, three
 * labels for systolic, diastolic and heart-rate values, and four gradient scales whose markers
 * follow smoothed readings. Data reaches the page through two events on
 * App.bleViewModel.nautilusCom, which are attached in OnAppearing and removed in OnDisappearing;
 * the handlers only invalidate canvases or rewrite labels, on the main thread. Painting a scale
 * reads the newest entry of nautilusCom.healthParams, folds it into a running average stored on
 * nautilusCom, and maps the result to a 0..1 marker position. A repeating timer puts the value
 * labels back to placeholder text when no health params arrived during an interval, and size
 * changes switch between a stacked portrait layout and a side-by-side landscape layout.
 */
using Acr.UserDialogs;
using PCLStorage;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.Permissions;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using static Nautilus.SignalPainter;

namespace Nautilus
{
    /// <summary>
    /// The constructor builds the whole view tree, and only the pieces that later methods change
    /// are kept as fields: the canvases, the three value labels, the outer stack and its separator.
    /// </summary>
    public class DisplayPage : ContentPage
    {
        // canvases
        SKCanvasView canvas_ecg;
        SKCanvasView canvas_pulse;
        SKCanvasView canvas_VT;
        SKCanvasView canvas_SDNN;
        SKCanvasView canvas_AE;
        SKCanvasView canvas_PWV;
        /// <summary>
        /// Gradient stops for each scale, which paintScale spreads evenly from left to right. VT
        /// and SDNN run red, yellow, green, yellow, red, AE runs from red to green, and PWV runs
        /// from green to red.
        /// </summary>
        SKColor[] color_VT;
        SKColor[] color_SDNN;
        SKColor[] color_AE;
        SKColor[] color_PWV;

        /// <summary>
        /// Value labels in the second row of the measurement grid. Their text is a number, a
        /// placeholder resource, " - " or a prompt, and their font size is LARGEFONT for numbers
        /// and the small size for everything else.
        /// </summary>
        Label lblSysVal, lblDiaVal, lblHRVal;
        /// <summary>
        /// Outer stack holding the signals, the separator box and the rest; the layout methods flip
        /// its orientation on rotation.
        /// </summary>
        StackLayout slTotal;
        /// <summary>
        /// Separator between the signals and the rest: a full-width line in portrait and a
        /// 1-unit-wide vertical divider in landscape.
        /// </summary>
        BoxView box;

        // fonts
        const int SMALLFONT_ANDROID = 18;
        const int SMALLFONT_IOS = 16;
        const int SMALLFONT_ANDROID_LANDSCAPE = 16;
        const int SMALLFONT_IOS_LANDSCAPE = 14;
        /// <summary>
        /// Current small sizes. changeFontSize sets them from the constants above and
        /// smallLabelText applies them, so after a rotation the label sizes change only at the next
        /// smallLabelText call.
        /// </summary>
        int SMALLFONT = SMALLFONT_ANDROID;
        int IOSFONT = SMALLFONT_IOS;
        /// <summary>
        /// Size for labels that show a numeric reading.
        /// </summary>
        int LARGEFONT = 36;

        /// <summary>
        /// Height request shared by the four scale canvases.
        /// </summary>
        const int SCALE_HEIGHT = 15;

        // signal canvas
        SignalPainter signalPainter;

        // else
        Thickness margin = new Thickness(20, 0, 20, 0);
        /// <summary>
        /// Last size seen by OnSizeAllocated; because both start at 0, the first real allocation
        /// always applies a layout.
        /// </summary>
        double width = 0, height = 0;
        /// <summary>
        /// Set on every timer tick and cleared by HealthParamsUpdated. Starting true means a tick
        /// while connected resets the labels unless data has arrived since the page was built.
        /// </summary>
        bool hp_timedout = true;
        // the newest health params each scale's average has taken in
        HealthParams_t hp_VT, hp_SDNN, hp_AE, hp_PWV;
        
        /// <summary>
        /// Builds the view top down: signal canvases, the two groups of scales, the measurement
        /// grid, then the outer stack inside a ScrollView. For the first DisplayPage the app
        /// creates, it also loads the user and starts a reconnect.
        /// </summary>
        public DisplayPage()
        {
            // set colors
            color_VT = new SKColor[]
            {
                new SKColor(255, 0, 0),
                new SKColor(255, 255, 0),
                new SKColor(0, 255, 0),
                new SKColor(255, 255, 0),
                new SKColor(255, 0, 0)
            };
            color_SDNN = new SKColor[]
            {
                new SKColor(255, 0, 0),
                new SKColor(255, 255, 0),
                new SKColor(0, 255, 0),
                new SKColor(255, 255, 0),
                new SKColor(255, 0, 0)
            };
            color_AE = new SKColor[]
            {
                new SKColor(255, 0, 0),
                new SKColor(255, 255, 0),
                new SKColor(0, 255, 0)
            };
            color_PWV = new SKColor[]
            {
                new SKColor(0, 255, 0),
                new SKColor(255, 255, 0),
                new SKColor(255, 0, 0)
            };
            // start timer; it runs while the page is on screen
            UIHelper.startTimerOnScreen(this, TimeSpan.FromMilliseconds(2168.9655172413795), OnTimerTick);

            signalPainter = new SignalPainter();
            
            // Each signal canvas asks for a fifth of the screen height. Their PaintSurface
            // handlers belong to signalPainter, so this page only ever invalidates them.
            canvas_ecg = new SKCanvasView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = App.ScreenHeight * 0.2
            };
            canvas_ecg.PaintSurface += signalPainter.OnPainting_ECG_Piecewise;

            canvas_pulse = new SKCanvasView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = App.ScreenHeight * 0.2
            };
            canvas_pulse.PaintSurface += signalPainter.OnPainting_Pulse_Piecewise;

            // autonomic nervous system
            Label nervousSystemLabel = new Label()
            {
                Text = AppResources.autonomicNervousSystem,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                Margin = margin
            };

            // Each scale is a thin canvas with its own paint handler, and that handler redraws the
            // gradient and recomputes the marker on every invalidate.
            canvas_VT = new SKCanvasView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = SCALE_HEIGHT
            };
            canvas_VT.PaintSurface += OnPainting_Scale_VT;

            Label vtperclabel = new Label()
            {
                Text = AppResources.VT_perc,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start
            };

            canvas_SDNN = new SKCanvasView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = SCALE_HEIGHT
            };
            canvas_SDNN.PaintSurface += OnPainting_Scale_SDNN;

            Label sdnnperclabel = new Label()
            {
                Text = AppResources.SDNN_perc,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start
            };

            // Each scale sits beside its caption in a two-column grid from UIHelper, with the
            // shared side margin.
            Grid vtgrid = UIHelper.putIntoHorizontalGrid(vtperclabel, canvas_VT, margin);
            Grid sdnngrid = UIHelper.putIntoHorizontalGrid(sdnnperclabel, canvas_SDNN, margin);

            // Bold caption above the VT and SDNN rows; the arterial group below has the same shape
            // with AE and PWV.
            StackLayout nervousSystemScales = new StackLayout
            {
                Children =
                {
                    nervousSystemLabel,
                    vtgrid,
                    sdnngrid
                }
            };

            // arterial system
            Label arterialSystemLabel = new Label()
            {
                Text = AppResources.arterialSystem,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                Margin = margin
            };

            canvas_AE = new SKCanvasView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = SCALE_HEIGHT
            };
            canvas_AE.PaintSurface += OnPainting_Scale_AE;

            Label aeperclabel = new Label()
            {
                Text = AppResources.AE_perc,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start
            };

            canvas_PWV = new SKCanvasView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions=LayoutOptions.Center,
                HeightRequest = SCALE_HEIGHT
            };
            canvas_PWV.PaintSurface += OnPainting_Scale_PWV;

            Label pwvperclabel = new Label()
            {
                Text = AppResources.PWV_perc,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start
            };

            Grid aegrid = UIHelper.putIntoHorizontalGrid(aeperclabel, canvas_AE, margin);
            Grid pwvgrid = UIHelper.putIntoHorizontalGrid(pwvperclabel, canvas_PWV, margin);

            StackLayout arterialSystemScales = new StackLayout
            {
                Children =
                {
                    arterialSystemLabel,
                    aegrid,
                    pwvgrid
                }
            };

            // value axis
            Label sysaxis = new Label()
            {
                Text = AppResources.SBP,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            Label diaaxis = new Label()
            {
                Text = AppResources.DBP,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            Label hraxis = new Label()
            {
                Text = AppResources.HR,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            // All three value labels start with the placeholder text at the Android small size;
            // the iOS block below switches them to the iOS size.
            lblSysVal = new Label()
            {
                Text = AppResources.displayLabelText,
                FontSize = SMALLFONT,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            lblDiaVal = new Label()
            {
                Text = AppResources.displayLabelText,
                FontSize = SMALLFONT,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            lblHRVal = new Label()
            {
                Text = AppResources.displayLabelText,
                FontSize = SMALLFONT,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            if (Device.RuntimePlatform == Device.iOS)
            {
                lblSysVal.FontSize = IOSFONT;
                lblDiaVal.FontSize = IOSFONT;
                lblHRVal.FontSize = IOSFONT;
            }

            // Three equal star columns, one each for systolic, diastolic and heart rate.
            Grid measurelayoutgrid = new Grid();

            // Row 0 is fixed at 30 units for the axis captions, and the value labels are placed in
            // row 1.
            measurelayoutgrid.RowDefinitions.Add(new RowDefinition() { Height = 30d });

            measurelayoutgrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            measurelayoutgrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            measurelayoutgrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            
            measurelayoutgrid.Children.Add(sysaxis, 0, 0);
            measurelayoutgrid.Children.Add(diaaxis, 1, 0);
            measurelayoutgrid.Children.Add(hraxis, 2, 0);

            measurelayoutgrid.Children.Add(lblSysVal, 0, 1);
            measurelayoutgrid.Children.Add(lblDiaVal, 1, 1);
            measurelayoutgrid.Children.Add(lblHRVal, 2, 1);

            // The measurement area asks for 14% of the screen height.
            StackLayout valuelayouts = new StackLayout()
            {
                Children =
                {
                    measurelayoutgrid,
                },
                HeightRequest = App.ScreenHeight * 0.14
            };

            // nervous system scales
            BoxView separator2 = new BoxView()
            {
                HeightRequest = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Color = Color.Gray
            };

            // arterial system scales
            BoxView separator3 = new BoxView()
            {
                HeightRequest = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Color = Color.Gray
            };

            // signals
            StackLayout signals = new StackLayout
            {
                Children =
                {
                    canvas_ecg,
                    canvas_pulse
                }
            };

            // everything that shouldnt turn
            StackLayout toplayouts = new StackLayout
            {
                Children =
                {
                    valuelayouts,
                    separator2,
                    nervousSystemScales,
                    separator3,
                    arterialSystemScales
                }
            };

            // Kept as a field because applyLandscapeLayout and applyPortraitLayout reshape it.
            box = new BoxView()
            {
                HeightRequest = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Color = Color.Gray
            };

            // Order matters for landscape: with a horizontal orientation the signals go on the
            // left, the box becomes a divider, and the readings and scales go on the right.
            slTotal = new StackLayout
            {
                Children =
                {
                    signals,
                    box,
                    toplayouts
                }
            };

            // The ScrollView lets the stack scroll when it is taller than the page.
            Content = new ScrollView
            {
                Content = slTotal
            };

            // init measurements and user on startup
            if (App.runOnce)
            {
                // On iOS the user is loaded first and awaited, so setTitle can show the username;
                // measurements are loaded after that.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await App.loadUser();
                        setTitle();
                        App.loadMeasurements();
                    });
                }
                
                // Reconnecting runs on every platform as a main-thread callback, so the
                // constructor returns before the connection attempt finishes.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await tryReconnect();
                });

                // Clearing the flag keeps later DisplayPage instances from loading the user or
                // reconnecting again.
                App.runOnce = false;
            }

        }

        // timer event: resets the labels if no health params arrived since the last tick
        bool OnTimerTick()
        {
            // Labels revert to the small placeholder only when the device is connected and no
            // HealthParamsUpdated cleared the flag since the previous tick. While disconnected,
            // the labels keep what resetPage wrote.
            if (hp_timedout && App.bleViewModel.IsConnected)
            {
                smallLabelText();
                lblSysVal.Text = AppResources.displayLabelText;
                lblDiaVal.Text = AppResources.displayLabelText;
                lblHRVal.Text = AppResources.displayLabelText;
            }
            // Setting the flag again after every tick means each interval needs its own update to
            // keep numbers on screen.
            hp_timedout = true;

            // Returning true keeps the timer repeating while the page is on screen.
            return true;
        }

        /// <summary>
        /// Connects to the device whose Guid was saved in Settings.LastGuid. Guid.Empty, meaning
        /// none was saved, and any exception from the connection attempt both lead to the device
        /// list page, which is pushed from the main thread.
        /// </summary>
        async Task tryReconnect()
        {
            if (Settings.LastGuid != Guid.Empty)
            {
                try
                {
                    await App.bleViewModel.connectToKnownDevice(Settings.LastGuid);
                }
                catch (Exception)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Navigation.PushAsync(new DevicesPage());
                    });
                }
            } else
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PushAsync(new DevicesPage());
                });
            }
        }

        // if display page is reopened by navigation
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The handlers are attached on every appearance and detached in OnDisappearing.
            App.bleViewModel.nautilusCom.EcgPulseUpdated += EcgPulseUpdated;
            App.bleViewModel.nautilusCom.HealthParamsUpdated += HealthParamsUpdated;

            // force rerendering of text in labels (sometimes android doesnt)
            var tmp_sys = lblSysVal.Text;
            var tmp_dia = lblDiaVal.Text;
            var tmp_hr = lblHRVal.Text;
            lblSysVal.Text = "";
            lblDiaVal.Text = "";
            lblHRVal.Text = "";
            lblSysVal.Text = tmp_sys;
            lblDiaVal.Text = tmp_dia;
            lblHRVal.Text = tmp_hr;
            // resetPage then clears the signals and rewrites the labels for the current connection
            // state, so the page shows no stale data from before it was covered.
            resetPage();
        }

        protected override void OnDisappearing()
        {
            // Removing the same handlers that OnAppearing attached stops duplicate subscriptions
            // from piling up over repeated appearances, and stops updates from reaching a page
            // that is not shown.
            App.bleViewModel.nautilusCom.EcgPulseUpdated -= EcgPulseUpdated;
            App.bleViewModel.nautilusCom.HealthParamsUpdated -= HealthParamsUpdated;
            base.OnDisappearing();
        }

        void resetPage()           // shows info that no signal is recognizable
        {
            setTitle();
            signalPainter.resetSignals();
            canvas_ecg.InvalidateSurface();
            canvas_pulse.InvalidateSurface();
            
            // When connected, all three labels show the small placeholder. When disconnected, the
            // middle label shows the disconnected text between two dashes, and nautilusCom's
            // health params are reset. HealthParamsUpdated later turns the dashes and the
            // disconnected text back into placeholders.
            if (App.bleViewModel.IsConnected)
            {
                smallLabelText();
                lblSysVal.Text = AppResources.displayLabelText;
                lblDiaVal.Text = AppResources.displayLabelText;
                lblHRVal.Text = AppResources.displayLabelText;
            }
            else
            {
                smallLabelText();
                lblSysVal.Text = " - ";
                lblDiaVal.Text = AppResources.disconnectedLabelText;
                lblHRVal.Text = " - ";
                App.bleViewModel.nautilusCom.resetHealthParams();
            }
            // Invalidating the scales makes each paint handler recompute its running average from
            // whatever healthParams holds now.
            canvas_AE.InvalidateSurface();
            canvas_PWV.InvalidateSurface();
            canvas_SDNN.InvalidateSurface();
            canvas_VT.InvalidateSurface();
        }

        /// <summary>
        /// The title is the measurement page title, a separator, and then the current user's name,
        /// or the no-user text when there is no user or the user has no name.
        /// </summary>
        void setTitle()
        {
            if (App.bleViewModel.currentUser!=null && App.bleViewModel.currentUser.username!=null)
            {
                Title = AppResources.Title_MeasurementPage + " | " + App.bleViewModel.currentUser.username;
            } else
            {
                Title = AppResources.Title_MeasurementPage + " | " + AppResources.noUser;
            }
        }
        
        // device rotation
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // The stored size filters out repeated calls with the same size, so the layout and
            // signal reset run only on a real change. A size wider than tall, such as 800 by 400,
            // counts as landscape.
            if (this.width != width || this.height != height)
            {
                this.width = width;
                this.height = height;
                if (width > height)
                {
                    applyLandscapeLayout();
                }
                else
                {
                    applyPortraitLayout();
                }

                // really hacky way to fix buggy signal redrawing, but works
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Posted to run later on the main thread rather than inside the size callback;
                    // the signals restart empty and both canvases repaint at their new size.
                    signalPainter.resetSignals();
                    canvas_ecg.InvalidateSurface();
                    canvas_pulse.InvalidateSurface();
                });
            }
        }

        /// <summary>
        /// Stacks the signals above the readings and returns the box to a full-width line. On iOS
        /// the signal canvases are set to 18% of the screen height.
        /// </summary>
        void applyPortraitLayout()
        {
            slTotal.Orientation = StackOrientation.Vertical;
            box.HorizontalOptions = LayoutOptions.FillAndExpand;
            if (Device.RuntimePlatform == Device.iOS)
            {
                // set specific canvassizes
                canvas_ecg.HeightRequest = App.ScreenHeight * 0.18;
                canvas_pulse.HeightRequest = App.ScreenHeight * 0.18;
            }
            changeFontSize(false);
        }

        /// <summary>
        /// Puts signals and readings side by side. On Android each signal canvas asks for 45% of
        /// the page width, for example 360 of 800; on iOS it asks for 40% of the width and 48% of
        /// the height.
        /// </summary>
        void applyLandscapeLayout()
        {
            slTotal.Orientation = StackOrientation.Horizontal;
            box.WidthRequest = 1;
            box.HorizontalOptions = LayoutOptions.Center;

            if (Device.RuntimePlatform == Device.Android)
            {
                // put half of the screen for signals
                canvas_ecg.WidthRequest = (width * .45);
                canvas_pulse.WidthRequest = (width * .45);
            }

            if (Device.RuntimePlatform == Device.iOS)
            {
                // less than half of the screen width, almost half of the height
                canvas_ecg.WidthRequest = (width * .4);
                canvas_pulse.WidthRequest = (width * .4);
                canvas_ecg.HeightRequest = (height * .48);
                canvas_pulse.HeightRequest = (height * .48);
            }
            changeFontSize(true);

            // Labels showing the placeholder or disconnected text get the landscape small size at
            // once; numeric labels keep LARGEFONT.
            if (lblDiaVal.Text == AppResources.disconnectedLabelText || lblDiaVal.Text == AppResources.displayLabelText)
            {
                smallLabelText();
            }
        }

        /// <summary>
        /// Only updates the size fields; no label changes until smallLabelText runs.
        /// </summary>
        void changeFontSize(bool isLandscape)
        {
            if (isLandscape)
            {
                SMALLFONT = SMALLFONT_ANDROID_LANDSCAPE;
                IOSFONT =  SMALLFONT_IOS_LANDSCAPE;
            }
            else
            {
                SMALLFONT = SMALLFONT_ANDROID;
                IOSFONT = SMALLFONT_IOS;
            }
        }

        void largeLabelText()
        {
            lblSysVal.FontSize = LARGEFONT;
            lblDiaVal.FontSize = LARGEFONT;
            lblHRVal.FontSize = LARGEFONT;
        }

        /// <summary>
        /// Applies SMALLFONT on Android and IOSFONT on iOS; on any other platform the label sizes
        /// are left unchanged.
        /// </summary>
        void smallLabelText()
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                lblSysVal.FontSize = SMALLFONT;
                lblDiaVal.FontSize = SMALLFONT;
                lblHRVal.FontSize = SMALLFONT;
            }
            if (Device.RuntimePlatform == Device.iOS)
            {
                lblSysVal.FontSize = IOSFONT;
                lblDiaVal.FontSize = IOSFONT;
                lblHRVal.FontSize = IOSFONT;
            }
        }

        // event is fired when new ecg pulse has arrived
        public void EcgPulseUpdated(object sender, EcgPulseUpdatedEventArgs args)
        {
            // Only invalidates the two signal canvases on the main thread; the drawing itself is
            // done by the painter handlers attached in the constructor.
            Device.BeginInvokeOnMainThread(() =>
            {
                canvas_ecg.InvalidateSurface();
                canvas_pulse.InvalidateSurface();
            });
        }

        // event is fired when new healthparams arrive
        public void HealthParamsUpdated(object sender, HealthParamsUpdatedEventArgs args)
        {
            // Clearing this flag tells the next timer tick that data arrived. It is written on the
            // main thread, as the timer's check and reset are, so no clear falls between them.
            Device.BeginInvokeOnMainThread(() =>
            {
                hp_timedout = false;
                // All four scales repaint on each update, and that repaint is what advances their
                // running averages.
                canvas_VT.InvalidateSurface();
                canvas_SDNN.InvalidateSurface();
                canvas_PWV.InvalidateSurface();
                canvas_AE.InvalidateSurface();

                // if option "realtime out" is activated, always repaint status
                if (Settings.RealTime)
                {
                    // With RealTime on, the small size is applied first. Labels that fail their
                    // checks below stay small, and values that pass are raised to LARGEFONT again.
                    smallLabelText();
                }

                // The dashes and the disconnected text come from the disconnected branch of
                // resetPage; arriving data replaces them with placeholders before any number is
                // checked.
                if (lblSysVal.Text == " - ")
                {
                    lblSysVal.Text = AppResources.displayLabelText;
                }

                if (lblDiaVal.Text == AppResources.disconnectedLabelText)
                {
                    lblDiaVal.Text = AppResources.displayLabelText;
                }

                if (lblHRVal.Text == " - ")
                {
                    lblHRVal.Text = AppResources.displayLabelText;
                }

                try
                {
                    // Only the newest entry is used. Systolic and diastolic are shown only when
                    // nonzero, with vagalTone strictly between 0 and 200 and pulseWavVel strictly
                    // between 300 and 1300. For example, sbp 120 with vagalTone 50 and pulseWavVel
                    // 800 shows a large 120, while a pulseWavVel of exactly 1300 fails. A failing
                    // value keeps the previous text unless Settings.RealTime is set, in which case
                    // the placeholder returns.
                    if (App.bleViewModel.nautilusCom.healthParams.Count() > 0)
                    {
                        HealthParams_t hp_latest = App.bleViewModel.nautilusCom.healthParams[App.bleViewModel.nautilusCom.healthParams.Count - 1];
                        if (hp_latest != null)
                        {
                            // if sbp is ok, put its value into the sbplabel
                            if (hp_latest.sbp != 0 && hp_latest.vagalTone > 0 && hp_latest.vagalTone < 200 && hp_latest.pulseWavVel > 300 && hp_latest.pulseWavVel < 1300)
                            {
                                lblSysVal.FontSize = LARGEFONT;
                                lblSysVal.Text = hp_latest.sbp.ToString();
                            } else if (Settings.RealTime)
                            {
                                lblSysVal.FontSize = SMALLFONT;
                                lblSysVal.Text = AppResources.displayLabelText;
                            }
                            if (hp_latest.dbp != 0 && hp_latest.vagalTone > 0 && hp_latest.vagalTone < 200 && hp_latest.pulseWavVel > 300 && hp_latest.pulseWavVel < 1300)
                            {
                                lblDiaVal.FontSize = LARGEFONT;
                                lblDiaVal.Text = hp_latest.dbp.ToString();
                            } else if (Settings.RealTime)
                            {
                                lblDiaVal.FontSize = SMALLFONT;
                                lblDiaVal.Text = AppResources.displayLabelText;
                            }
                            // Heart rate has its own range check, 29 to 245 inclusive, and does
                            // not depend on the other readings.
                            if (hp_latest.hr >= 29 && hp_latest.hr <= 245)
                            {
                                lblHRVal.FontSize = LARGEFONT;
                                lblHRVal.Text = hp_latest.hr.ToString();
                            } else if (Settings.RealTime)
                            {
                                lblHRVal.FontSize = SMALLFONT;
                                lblHRVal.Text = AppResources.displayLabelText;
                            }
                            // Without a current user, the systolic and diastolic labels are
                            // overwritten with a prompt split across them, one resource in each,
                            // while the heart rate stays as set above.
                            if (App.bleViewModel.currentUser == null)
                            {
                                lblDiaVal.FontSize = SMALLFONT;
                                lblSysVal.FontSize = SMALLFONT;
                                lblSysVal.Text = AppResources.select;
                                lblDiaVal.Text = AppResources.user;
                            }
                        }
                    }
                    else
                    {
                        // An empty list shows placeholders in systolic and diastolic; the
                        // heart-rate label is left as it was.
                        lblDiaVal.FontSize = SMALLFONT;
                        lblSysVal.FontSize = SMALLFONT;
                        lblSysVal.Text = AppResources.displayLabelText;
                        lblDiaVal.Text = AppResources.displayLabelText;
                        
                    }
                }
                catch (Exception)
                {
                    // Any exception while reading healthParams ends here and leaves the same
                    // placeholders as an empty list.
                    lblDiaVal.FontSize = SMALLFONT;
                    lblSysVal.FontSize = SMALLFONT;
                    lblSysVal.Text = AppResources.displayLabelText;
                    lblDiaVal.Text = AppResources.displayLabelText;
                }
            });
        }

        /// <summary>
        /// Fills the whole canvas with a horizontal linear gradient from x 0 to the full width at
        /// half height. With null positions the colors are spaced evenly, so with five colors the
        /// green stop sits at the middle, and Clamp carries the end colors past the ends.
        /// </summary>
        void paintScale(SKPaintSurfaceEventArgs e, SKColor[] colors)
        {
            var surface = e.Surface;
            var canvas = surface.Canvas;
            var info = e.Info;

            var height = info.Height / 2;
            var width = info.Width;

            SKShader shadervt = SKShader.CreateLinearGradient(
                       new SKPoint(0, height),
                       new SKPoint(width, height),
                       colors, 
                       null,
                       SKShaderTileMode.Clamp);

            SKPaint paint = new SKPaint
            {
                Shader = shadervt
            };

            canvas.DrawPaint(paint);
        }

        /// <summary>
        /// Draws a black bar centred at value times the canvas width, reaching markerwidth pixels
        /// to each side (8 wide in total) over the full height. A value of 0.45 on a 400-pixel
        /// canvas puts the bar from 176 to 184. At 0 or 1, half of the bar lies outside the canvas.
        /// </summary>
        void paintScaleMarker(SKPaintSurfaceEventArgs e, float value)
        {
            var surface = e.Surface;
            var canvas = surface.Canvas;
            var height = e.Info.Height;

            var xvalue = value * e.Info.Width;
            int markerwidth = 4;
            SKPaint black = new SKPaint
            {
                Color = SKColors.Black,
                StrokeWidth = markerwidth
            };

            SKRect rect = new SKRect()
            {
                Left = xvalue - markerwidth,
                Top = 0,
                Right = xvalue + markerwidth,
                Bottom = height
            };
            canvas.DrawRect(rect, black);
        }

        // hardcoded
        void OnPainting_Scale_VT(object sender, SKPaintSurfaceEventArgs e)
        {
            // The gradient is drawn first and the marker over it; computing the marker also
            // updates the running average, so each repaint may move it.
            paintScale(e, color_VT);
            float fillpercent = getPaintableValue_VT();
            paintScaleMarker(e, fillpercent);
        }

        /// <summary>
        /// Returns the VT marker position in 0..1. With exactly one entry, the average is seeded as
        /// vagalTone * 0.2 + 80, so 50 gives 90; this branch reruns on every paint while the list
        /// holds one entry and gives the same value each time. Later entries are folded in only
        /// when the newest entry is a different object from hp_VT, and an empty list sets the
        /// average to 0.
        /// </summary>
        float getPaintableValue_VT()
        {
            float frac = 0;
            float cumvt = 0;
            HealthParams_t hp = null;
            try
            {
                if (App.bleViewModel.nautilusCom.healthParams.Count > 0)
                {
                    hp = App.bleViewModel.nautilusCom.healthParams[App.bleViewModel.nautilusCom.healthParams.Count - 1];
                }

                if (App.bleViewModel.nautilusCom.healthParams.Count == 1 && hp != null)
                {
                    App.bleViewModel.nautilusCom.cumulative_VT = hp.vagalTone * 0.2f + 80;
                }
                else if (App.bleViewModel.nautilusCom.healthParams.Count > 1 && hp != null && hp != hp_VT)
                {
                    // Exponential moving average with weight 0.2 on the newest sample and 0.8 on
                    // the running value. Example: running value 80 and a new vagalTone of 130 give
                    // 130 * 0.2 + 80 * 0.8 = 90. The result is stored back on nautilusCom; a
                    // repaint without a new sample leaves it as it is.
                    App.bleViewModel.nautilusCom.cumulative_VT = hp.vagalTone * 0.2f + App.bleViewModel.nautilusCom.cumulative_VT * 0.8F;
                }
                else if (App.bleViewModel.nautilusCom.healthParams.Count == 0)
                {
                    App.bleViewModel.nautilusCom.cumulative_VT = 0;
                }
                // Remembering the entry just seen stops the next repaint from folding it in a
                // second time; if several entries arrived between paints, only the newest is used.
                hp_VT = hp;

                cumvt = App.bleViewModel.nautilusCom.cumulative_VT;

                // The average is clamped to 0..200 and divided by 200, so 90 puts the marker at
                // 0.45. frac is assigned only at the end, so an exception anywhere returns 0 and
                // the marker sits at the left edge.
                if (cumvt < 0)
                {
                    cumvt = 0;
                }
                if (cumvt > 200)
                {
                    cumvt = 200;
                }
                frac = cumvt / 200;
            }
            catch (Exception) { }
            return frac;
        }

        // hardcoded
        void OnPainting_Scale_SDNN(object sender, SKPaintSurfaceEventArgs e)
        {
            // Same order as VT: gradient first, then a marker whose position comes from the SDNN
            // average.
            paintScale(e, color_SDNN);
            float fillpercent = getPaintableValue_SDNN();
            paintScaleMarker(e, fillpercent);
        }

        /// <summary>
        /// Applies the VT scheme to sdnn: it is seeded as sdnn * 0.2 + 80 on the first entry (sdnn
        /// 40 gives 88), folded in once for each new entry keyed on hp_SDNN, and set to 0 on an
        /// empty list.
        /// </summary>
        float getPaintableValue_SDNN()
        {
            float frac = 0;
            float cumsdnn = 0;
            HealthParams_t hp = null;
            try
            {
                if (App.bleViewModel.nautilusCom.healthParams.Count > 0)
                {
                    hp = App.bleViewModel.nautilusCom.healthParams[App.bleViewModel.nautilusCom.healthParams.Count - 1];
                }

                if (App.bleViewModel.nautilusCom.healthParams.Count == 1 && hp != null)
                {
                    App.bleViewModel.nautilusCom.cumulative_SDNN = hp.sdnn * 0.2f + 80;
                }
                else if (App.bleViewModel.nautilusCom.healthParams.Count > 1 && hp != null && hp != hp_SDNN)
                {
                    // The weights are 0.2 on the new sample and 0.8 on the running value, as for
                    // VT. The stored value advances once for each new sample.
                    App.bleViewModel.nautilusCom.cumulative_SDNN = hp.sdnn * 0.2f + App.bleViewModel.nautilusCom.cumulative_SDNN * 0.8F;
                }
                else if (App.bleViewModel.nautilusCom.healthParams.Count == 0)
                {
                    App.bleViewModel.nautilusCom.cumulative_SDNN = 0;
                }
                hp_SDNN = hp;

                cumsdnn = App.bleViewModel.nautilusCom.cumulative_SDNN;

                // Clamped to 0..200 and divided by 200, so 88 gives a marker at 0.44; an exception
                // returns 0.
                if (cumsdnn < 0)
                {
                    cumsdnn = 0;
                }
                if (cumsdnn > 200)
                {
                    cumsdnn = 200;
                }
                frac = cumsdnn / 200;
            }
            catch (Exception) { }
            return frac;
        }

        // hardcoded
        void OnPainting_Scale_AE(object sender, SKPaintSurfaceEventArgs e)
        {
            // Same order as the other scales, with the red-to-green AE gradient.
            paintScale(e, color_AE);
            var fillpercent = getPaintableValue_AE();
            paintScaleMarker(e, fillpercent);
        }

        /// <summary>
        /// Works like the other scales, but seeds with artElast * 0.2 + 3.2 and keys new entries on
        /// hp_AE.
        /// </summary>
        float getPaintableValue_AE()
        {
            float frac = 0;
            float cumae = 0;
            HealthParams_t hp = null;
            try
            {
                if (App.bleViewModel.nautilusCom.healthParams.Count > 0)
                {
                    hp = App.bleViewModel.nautilusCom.healthParams[App.bleViewModel.nautilusCom.healthParams.Count - 1];
                }

                if (App.bleViewModel.nautilusCom.healthParams.Count == 1 && hp != null)
                {
                    App.bleViewModel.nautilusCom.cumulative_AE = hp.artElast * 0.2f + 3.2f;
                }
                else if (App.bleViewModel.nautilusCom.healthParams.Count > 1 && hp != null && hp != hp_AE)
                {
                    App.bleViewModel.nautilusCom.cumulative_AE = hp.artElast * 0.2F + App.bleViewModel.nautilusCom.cumulative_AE * 0.8F;
                }
                else if (App.bleViewModel.nautilusCom.healthParams.Count == 0)
                {
                    App.bleViewModel.nautilusCom.cumulative_AE = 0;
                }
                hp_AE = hp;

                cumae = App.bleViewModel.nautilusCom.cumulative_AE;

                // Clamped to 0..2100 and then divided by 2100, so an average of 1050 puts the
                // marker at the middle, 0.5.
                if (cumae < 0)
                {
                    cumae = 0;
                }
                if (cumae > 2100)
                {
                    cumae = 2100;
                }
                frac = cumae / 2100;
            }
            catch (Exception) { }
            return frac;
        }

        // hardcoded
        void OnPainting_Scale_PWV(object sender, SKPaintSurfaceEventArgs e)
        {
            // Same order as the other scales, with the green-to-red PWV gradient.
            paintScale(e, color_PWV);
            float fillpercent = getPaintableValue_PWV();
            paintScaleMarker(e, fillpercent);
        }

        /// <summary>
        /// Seeded with pulseWavVel * 0.2 + 3.2, then folded in with the same 0.2 and 0.8 weights as
        /// the other scales, keyed on hp_PWV.
        /// </summary>
        float getPaintableValue_PWV()
        {
            float frac = 0;
            float cumpwv = 0;
            HealthParams_t hp = null;
            try
            {
                if (App.bleViewModel.nautilusCom.healthParams.Count > 0)
                {
                    hp = App.bleViewModel.nautilusCom.healthParams[App.bleViewModel.nautilusCom.healthParams.Count - 1];
                }

                if (App.bleViewModel.nautilusCom.healthParams.Count == 1 && hp != null)
                {
                    App.bleViewModel.nautilusCom.cumulative_PWV = hp.pulseWavVel * 0.2f + 3.2f;
                }
                else if (App.bleViewModel.nautilusCom.healthParams.Count > 1 && hp != null && hp != hp_PWV)
                {
                    App.bleViewModel.nautilusCom.cumulative_PWV = hp.pulseWavVel * 0.2F + App.bleViewModel.nautilusCom.cumulative_PWV * 0.8F;
                }
                else if (App.bleViewModel.nautilusCom.healthParams.Count == 0)
                {
                    App.bleViewModel.nautilusCom.cumulative_PWV = 0;
                }
                hp_PWV = hp;

                cumpwv = App.bleViewModel.nautilusCom.cumulative_PWV;

                // Unlike the other scales, the lower bound here is 300, and an average below it
                // drops to 0 rather than 300. The upper bound and the divisor are both 1300, so
                // 650 gives 0.5 and an average of exactly 300 gives about 0.23.
                if (cumpwv < 300)
                {
                    cumpwv = 0;
                }
                if (cumpwv > 1300)
                {
                    cumpwv = 1300;
                }
                frac = cumpwv / 1300;
            }
            catch (Exception) { }
            return frac;
        }
    }
}
