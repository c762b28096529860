/*
 * Builds a screen that shows two live signal canvases, recording and manual-mode buttons,
 * heart-rate and blood-pressure readouts, two time labels and a seconds slider, mostly bound to
 * the shared App.dataModel. When the page appears it subscribes to the EcgPulseUpdated and
 * HealthParamsUpdated events of App.bleViewModel.nautilusCom and resets its display. It
 * unsubscribes when it disappears. Signal events only invalidate the canvases, and the single
 * SignalPainter draws both of them in its PaintSurface handlers. Health events refresh the labels
 * from the last entry of healthParams, and the start-recording click first checks storage
 * permission.
 */
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Acr.UserDialogs;
using Plugin.Settings;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace Nautilus
{
    /// <summary>
    /// Buttons, slider and most labels take their state from App.dataModel bindings, so the click
    /// handlers only call data-model methods and never enable or disable controls themselves.
    /// </summary>
    public class RecordingPage : ContentPage
    {

        public SKCanvasView canvas_ecg; //!display A/D converted values of channel 1
        public SKCanvasView canvas_pulse; //!display A/D converted values of channel 2

        //Display-settings
        private const int REFRESH_TIME = 1000; //Refreshtime in ms
        /// <summary>
        /// Sets the slider's Maximum, so the seconds slider spans 0 to 90.
        /// </summary>
        private const int DURATION_SHORT = 90;
        Label lblInfoVal;
        Label lblHRVal;
        Label lblSeconds;
        Label lblTimeHold;
        Label lblTime;
        CustomSlider sliSeconds;
        /// <summary>
        /// Step used by OnSliderValueChanged to snap slider values; at 1 every value snaps to a
        /// whole second.
        /// </summary>
        int stepsize = 1;

        /// <summary>
        /// One painter serves both canvases, so resetSignals clears the ECG and pulse traces
        /// together.
        /// </summary>
        SignalPainter signalPainter;

        /// <summary>
        /// Last size seen by OnSizeAllocated, kept so repeated calls with an unchanged size do not
        /// clear the signals.
        /// </summary>
        double width;
        double height;

        Button btnStartRec;
        Button btnStopRec;
        Button btnStartRM;
        Button btnStopRM;


        /// <summary>
        /// BindingContext is set before any SetBinding call, so every binding path resolves against
        /// App.dataModel; nameof(App.dataModel.X) yields only the property name X, which is the
        /// path the bindings need.
        /// </summary>
        public RecordingPage()
        {
            // Calibration is opened from the toolbar rather than from a button in the layout.
            var calibrationItem = new ToolbarItem { Text = AppResources.calibrate };
            calibrationItem.Clicked += BtnCalibration_Clicked;
            ToolbarItems.Add(calibrationItem);

            BindingContext = App.dataModel;

            Thickness thickness = new Thickness(20, 0, 20, 0);

            //Canvasviews and painters
            signalPainter = new SignalPainter();
            // Each canvas takes a fifth of the screen height, so the two traces together fill 40%
            // of it.
            canvas_ecg = new SKCanvasView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = App.ScreenHeight*0.2
            };
            // The canvas holds no drawing code; each invalidation raises PaintSurface and the
            // painter draws the current ECG samples.
            canvas_ecg.PaintSurface += signalPainter.OnPainting_ECG_Piecewise;

            canvas_pulse = new SKCanvasView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = App.ScreenHeight*0.2
            };
            canvas_pulse.PaintSurface += signalPainter.OnPainting_Pulse_Piecewise;

            //Labels Info 
            Label lblHRInfo = new Label { Text = AppResources.HR, FontAttributes = FontAttributes.Bold  };
            lblHRInfo.HorizontalOptions = LayoutOptions.FillAndExpand; 
            lblHRInfo.HorizontalTextAlignment = TextAlignment.Center; 
            lblHRInfo.VerticalTextAlignment = TextAlignment.Center;      
            Label lblRMBPInfo = new Label { Text = AppResources.measuredBP, FontAttributes = FontAttributes.Bold };
            lblRMBPInfo.HorizontalOptions = LayoutOptions.FillAndExpand;
            lblRMBPInfo.HorizontalTextAlignment = TextAlignment.Center;
            lblRMBPInfo.VerticalTextAlignment = TextAlignment.Center;    

            //Labels Values 
            lblInfoVal = new Label {Text = AppResources.displayLabelText, FontSize = 32};
            lblInfoVal.HorizontalOptions = LayoutOptions.FillAndExpand;
            lblInfoVal.HorizontalTextAlignment = TextAlignment.Center;
            lblInfoVal.VerticalTextAlignment = TextAlignment.Center;

            lblHRVal = new Label {Text = AppResources.displayLabelText,FontSize = 32};
            lblHRVal.HorizontalOptions = LayoutOptions.FillAndExpand;
            lblHRVal.HorizontalTextAlignment = TextAlignment.Center;
            lblHRVal.VerticalTextAlignment = TextAlignment.Center;

            Label lblRMBP = new Label {Text = AppResources.displayLabelText, FontSize = 32 };
            lblRMBP.HorizontalOptions = LayoutOptions.FillAndExpand;
            lblRMBP.HorizontalTextAlignment = TextAlignment.Center;
            lblRMBP.VerticalTextAlignment = TextAlignment.Center;

            // The blood-pressure value comes only from StopRMBP, while the info and heart-rate
            // labels are set directly by code.
            lblRMBP.SetBinding(Label.TextProperty, nameof(App.dataModel.StopRMBP));

            // Only the two code-driven value labels shrink on iOS; the bound blood-pressure label
            // keeps size 32.
            if (Device.RuntimePlatform == "iOS")
            {
                lblInfoVal.FontSize = 16;
                lblHRVal.FontSize = 16;
            }

            //Grid for infolabels
            Grid infoGrid = new Grid(); 
            // Headers go in row 0 of columns 1 and 2, with values below them in row 1; column 0
            // has no header above the info label.
            infoGrid.RowDefinitions.Add(new RowDefinition { });
            infoGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            infoGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            infoGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            infoGrid.Children.Add(lblHRInfo, 1, 0);
            infoGrid.Children.Add(lblRMBPInfo, 2, 0);

            infoGrid.Children.Add(lblInfoVal,0,1);
            infoGrid.Children.Add(lblHRVal, 1, 1);
            infoGrid.Children.Add(lblRMBP,2,1);
            
            //Stacklayout for infolabels
            StackLayout infoStack = new StackLayout { };
            infoStack.Children.Add(infoGrid);
            infoStack.HeightRequest = App.ScreenHeight * 0.11;

            //Labels Time
            lblTimeHold = new Label();
            lblTimeHold.Margin = thickness;
            lblTimeHold.HorizontalOptions = LayoutOptions.FillAndExpand;
            lblTimeHold.FontSize = 32;
            lblTimeHold.HorizontalTextAlignment = TextAlignment.Center;
            lblTimeHold.SetBinding(Label.TextProperty, nameof(App.dataModel.StopRMTime));
            // The current time is only a first value, and the binding to Time then sets the text
            // from the data model.
            lblTime = new Label { Text = DateTime.Now.ToString("HH:mm:ss") };
            lblTime.Margin = thickness;
            lblTime.HorizontalOptions = LayoutOptions.FillAndExpand;
            lblTime.FontSize = 32;
            lblTime.HorizontalTextAlignment = TextAlignment.Center;
            lblTime.SetBinding(Label.TextProperty, nameof(App.dataModel.Time));

            //Stacklayout for Times
            StackLayout timesStack = new StackLayout();
            timesStack.Children.Add(lblTime);
            timesStack.Children.Add(lblTimeHold);
            timesStack.Orientation = StackOrientation.Horizontal;

            //Buttons Recording
            btnStartRec = new Button {Text = AppResources.startRec, HeightRequest = 90, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.LightGreen, FontSize = 24 };
            btnStartRec.Clicked += BtnStartRec_Clicked;
            btnStartRec.SetBinding(Button.IsEnabledProperty, nameof(App.dataModel.IsNotRecording));
            btnStopRec = new Button { Text = AppResources.stopRec, HeightRequest = 90, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.Red, FontSize = 24 };
            btnStopRec.Clicked += BtnStopRec_Clicked;
            btnStopRec.SetBinding(Button.IsEnabledProperty, nameof(App.dataModel.IsRecording));

            //Stacklayout for Recordingbuttons
            StackLayout recStack = new StackLayout();
            recStack.Children.Add(btnStartRec);
            recStack.Children.Add(btnStopRec);
            recStack.Orientation = StackOrientation.Horizontal;

            //Buttons Manual Mode
            btnStartRM = new Button { Text = AppResources.startRM, HeightRequest = 70, HorizontalOptions = LayoutOptions.FillAndExpand};
            btnStartRM.Clicked += BtnStartRM_Clicked;
            btnStartRM.SetBinding(Button.IsEnabledProperty, nameof(App.dataModel.StartRMEnabled));
            btnStopRM = new Button { Text = AppResources.stopRM, HeightRequest = 70, HorizontalOptions = LayoutOptions.FillAndExpand };
            btnStopRM.Clicked += BtnStopRM_Clicked;
            btnStopRM.SetBinding(Button.IsEnabledProperty, nameof(App.dataModel.StopRMEnabled));

            //Stacklayout for Manualmodebuttons
            StackLayout rmStack = new StackLayout();
            rmStack.Children.Add(btnStartRM);
            rmStack.Children.Add(btnStopRM);
            rmStack.Orientation = StackOrientation.Horizontal;

            //Slider
            sliSeconds = new CustomSlider
            {
                Value = 0.0,
                Maximum = DURATION_SHORT,
                WidthRequest = App.ScreenWidth*0.5
            };
            // The handler snaps each move and writes SliderSeconds, which the Value binding
            // carries back to the slider. Snapping an already snapped value gives the same number,
            // so the round trip stops there.
            sliSeconds.ValueChanged += OnSliderValueChanged;
            sliSeconds.SetBinding(Slider.ValueProperty, nameof(App.dataModel.SliderSeconds));

            //Label Slider
            lblSeconds = new Label
            {
                Text = "0 s",
                Margin = thickness,
                WidthRequest = App.ScreenWidth*0.1,
                FontSize = 24
            };
            // The "0 s" text shows only until the StrSeconds binding supplies its value.
            lblSeconds.SetBinding(Label.TextProperty, nameof(App.dataModel.StrSeconds));

            //Stacklayout for Slider
            StackLayout secondsStack = new StackLayout();
            secondsStack.Children.Add(sliSeconds);
            secondsStack.Children.Add(lblSeconds);
            secondsStack.Orientation = StackOrientation.Horizontal;

            //BoxViews
            var boxView2 = new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, Color = Color.Gray };
            var boxView3 = new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, Color = Color.Gray };
            var boxView4 = new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, Color = Color.Gray };
            var boxView5 = new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, Color = Color.Gray };

            //Parent Stack Layout
            StackLayout stackLayout = new StackLayout
            {
                Children =
                {
                    canvas_ecg,
                    canvas_pulse,
                    boxView2,
                    recStack,
                    boxView3,
                    infoStack,
                    boxView4,
                    rmStack,
                    timesStack,
                    secondsStack
                }
            };

            //Set content of the page
             Content = new ScrollView
            {
                Content = stackLayout
            };

        }

        /// <summary>
        /// If manual mode can still be started, it is started before calibration opens, so
        /// calibration never begins with that mode idle and startable. The navigation is not
        /// awaited.
        /// </summary>
        private void BtnCalibration_Clicked(object sender, EventArgs e)
        {
            if (App.dataModel.StartRMEnabled)
            {
                App.dataModel.startRM();
            }

            Navigation.PushAsync(new CalibrationPage());
        }

        /// <summary>
        /// Rounds to the nearest multiple of stepsize. For example, 12.6 becomes 13 with stepsize
        /// 1, and with stepsize 5 it becomes 2.52, which rounds to 3 and gives 15. Math.Round uses
        /// banker's rounding, so 12.5 becomes 12.
        /// </summary>
        private void OnSliderValueChanged(object sender, ValueChangedEventArgs e)
        {
            double newStep = Math.Round(e.NewValue / stepsize);
            App.dataModel.SliderSeconds = newStep * stepsize;
        }

        /// <summary>
        /// Handlers are attached on every appearance and detached in OnDisappearing. Without that
        /// pairing, a second appearance would add them twice and each event would be handled twice.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            IBleViewModel bleViewModel = App.bleViewModel;
            bleViewModel.nautilusCom.EcgPulseUpdated += EcgPulseUpdated;
            bleViewModel.nautilusCom.HealthParamsUpdated += HealthParamsUpdated;

            // Runs after subscribing, so the cleared display reflects the connection state as the
            // page comes up.
            resetPage();
        }

        protected override void OnDisappearing()
        {
            IBleViewModel bleViewModel = App.bleViewModel;
            bleViewModel.nautilusCom.EcgPulseUpdated -= EcgPulseUpdated;
            bleViewModel.nautilusCom.HealthParamsUpdated -= HealthParamsUpdated;

            base.OnDisappearing();
        }


        /// <summary>
        /// Returns the page to its empty state: sets the title, clears both traces, zeroes kbps and
        /// sets the readouts according to whether the device is connected.
        /// </summary>
        private void resetPage()
        {
            //Set Page-Title
            if (App.bleViewModel.currentUser != null && App.bleViewModel.currentUser.username != null)
            {
                this.Title = AppResources.Title_RecordingPage + " | " + App.bleViewModel.currentUser.username;
            }
            else
            {
                this.Title = AppResources.Title_RecordingPage + " | " + AppResources.noUser;
            }

            // Signals are cleared before the invalidations below so that the repaint they trigger
            // draws the empty state.
            signalPainter.resetSignals();

            canvas_ecg.InvalidateSurface(); //erases the entire displayed signal
            canvas_pulse.InvalidateSurface();

            //Set transfer rate to zero
            App.bleViewModel.nautilusCom.kbps = 0;

            // When disconnected, the stored health parameters are also reset. When connected, only
            // the heart-rate label falls back to the placeholder, and lblInfoVal keeps its current
            // text.
            if (!App.bleViewModel.IsConnected)
            {
                lblInfoVal.Text = AppResources.disconnectedLabelText;
                lblHRVal.Text = AppResources.disconnectedLabelText;       
                App.bleViewModel.nautilusCom.resetHealthParams();
            }
            else
            {
                lblHRVal.Text = AppResources.displayLabelText;
            }
        }
        #region OnSizeAllocated
        /// <summary>
        /// OnSizeAllocated can be called many times with the same size. The signals are reset only
        /// on a real change, such as 400x700 turning into 700x400 on rotation.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            /*When orientation changes/view rotated => redraw*/
            base.OnSizeAllocated(width, height);

            if (this.width != width || this.height != height)
            {
                this.width = width;
                this.height = height;
                signalPainter.resetSignals();
            }
        }
        #endregion OnSizeAllocated
        /// <summary>
        /// The event may be raised off the UI thread, so the invalidation is queued on the main
        /// thread, where PaintSurface then redraws from the painter.
        /// </summary>
        public void EcgPulseUpdated(object sender, EcgPulseUpdatedEventArgs args)
        {
            Device.BeginInvokeOnMainThread(() => {
                canvas_ecg.InvalidateSurface();
                canvas_pulse.InvalidateSurface();
            });
        }

        /// <summary>
        /// Starts by marking the blood pressure invalid in red. Only a last entry with non-zero sbp
        /// and dbp turns the label green and valid. Any exception inside the try is swallowed,
        /// leaving the red invalid text in place.
        /// </summary>
        public void HealthParamsUpdated(object sender, HealthParamsUpdatedEventArgs args)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                lblInfoVal.TextColor = Color.Red;
                lblInfoVal.Text = AppResources.bp_invalid;

                try
                {
                    if (App.bleViewModel.nautilusCom.healthParams.Count() != 0)
                    {

                        if (App.bleViewModel.nautilusCom.healthParams[App.bleViewModel.nautilusCom.healthParams.Count - 1].sbp != 0
                        && App.bleViewModel.nautilusCom.healthParams[App.bleViewModel.nautilusCom.healthParams.Count - 1].dbp != 0)
                        {
                            lblInfoVal.Text = AppResources.bp_valid;
                            lblInfoVal.TextColor = Color.Green;
                        }

                        // Heart rate is shown only from 30 to 244. For example, 29 is rejected and
                        // 30 is shown. Outside that range the placeholder appears only when
                        // Settings.RealTime is on; otherwise the previous value stays.
                        if (App.bleViewModel.nautilusCom.healthParams[App.bleViewModel.nautilusCom.healthParams.Count - 1].hr > 29
                            && App.bleViewModel.nautilusCom.healthParams[App.bleViewModel.nautilusCom.healthParams.Count - 1].hr < 245)
                        {
                            lblHRVal.Text = App.bleViewModel.nautilusCom.healthParams[App.bleViewModel.nautilusCom.healthParams.Count - 1].hr.ToString();
                        }
                        else if(Settings.RealTime)
                        {
                            lblHRVal.Text = AppResources.displayLabelText;
                        }

                        // With no current user this replaces the text but keeps whichever color
                        // was chosen above.
                        if (App.bleViewModel.currentUser == null)
                        {
                            lblInfoVal.Text = AppResources.noUserLabelText;
                        }
                    }
                }
                catch (Exception)
                {
                    //No data
                }
            });
        }


        #region Persmissions
        /// <summary>
        /// Recording starts only when storage permission is already granted at the time of the
        /// click. A click that has to request the permission only requests it and ends without
        /// calling startRec. Exceptions are swallowed, so a failed check starts nothing.
        /// </summary>
        private async void BtnStartRec_Clicked(object sender, EventArgs e)
        {
            try
            {
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);
                if (status != PermissionStatus.Granted)
                {
                    // The explanation dialog is awaited, so it is dismissed before the system
                    // permission prompt appears.
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Storage))
                    {
                        await UserDialogs.Instance.AlertAsync("To write recording-files, the app needs access to the external storage.", "Requesting Storage-Permission", "OK");
                    }

                    var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Storage);
                    // Best practice to always check that the key exists
                    if (results.ContainsKey(Permission.Storage))
                        status = results[Permission.Storage];
                }
                else
                {
                    App.dataModel.startRec();
                }
            }
            catch (Exception)
            {
                //Something went wrong
            }
        }

        /// <summary>
        /// Stop handlers only delegate to the data model, whose flags re-enable the matching
        /// buttons through their bindings.
        /// </summary>
        private void BtnStopRec_Clicked(object sender, EventArgs e)
        {
            App.dataModel.stopRec();
        }

        private void BtnStartRM_Clicked(object sender, EventArgs e)
        {
            App.dataModel.startRM();
        }

        private void BtnStopRM_Clicked(object sender, EventArgs e)
        {
            App.dataModel.stopRM();
        }
        #endregion
    }
}
