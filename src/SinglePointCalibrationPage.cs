/*
 * Guides the user through a single-point blood pressure calibration in four taps of one button,
 * whose Clicked handler is swapped at each stage: instructions, start measuring, stop and take the
 * median, then submit a reference reading. The constructor subscribes to the sensor's ECG/pulse
 * and health-parameter events, and OnDisappearing unsubscribes them. Starting resets the current
 * user's gains to 1 and offsets to 0 and sends this to the sensor. Stopping stores the measured
 * median in fields that the final stage compares with the typed reference to shift the offsets.
 * Valid values are saved, sent and the page is popped; otherwise gains and offsets are zeroed and
 * the errors are shown.
 */
using Xamarin.Forms;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Nautilus
{
    public class SinglePointCalibrationPage : ContentPage
    {
        /// <summary>
        /// Both canvases repaint through the SignalPainter handlers attached in the constructor
        /// whenever EcgPulseUpdated invalidates them.
        /// </summary>
        SkiaSharp.Views.Forms.SKCanvasView canvas_ecg;
        SkiaSharp.Views.Forms.SKCanvasView canvas_pulse;
        double CANVAS_HEIGHT;
        bool requestedTwoPointCalibration;

        Button btnNext;
        Label lblInfo;
        Label lblInfoVal;
        StackLayout slBP;
        Entry entSBP, entDBP;
 
        /// <summary>
        /// Median measured blood pressure, set in btnNext_Clicked_Stop and read in
        /// btnNext_Clicked_Next; it stays 0 until the stop stage has run.
        /// </summary>
        int medianSBP = 0;
        int medianDBP = 0;

        List<BloodPressure> listOfBP;

        public SinglePointCalibrationPage(bool _requestedTwoPointCalibration)
        {
            // The canvases, the info label and both signal grids each take 15% of the screen
            // height.
            CANVAS_HEIGHT = App.ScreenHeight * 0.15;
            Title = AppResources.Title_SinglePointCalibrationPage;
            listOfBP = new List<BloodPressure>();

            // These subscriptions last until OnDisappearing removes them, so every construction
            // must be matched by a disappearance.
            App.bleViewModel.nautilusCom.EcgPulseUpdated += EcgPulseUpdated;
            App.bleViewModel.nautilusCom.HealthParamsUpdated += HealthParamsUpdated;
            requestedTwoPointCalibration = _requestedTwoPointCalibration;

            var painter = new SignalPainter();
            canvas_ecg = new SkiaSharp.Views.Forms.SKCanvasView()
            {
                HeightRequest = CANVAS_HEIGHT
            };
            canvas_ecg.PaintSurface += painter.OnPainting_ECG_Piecewise;
            canvas_pulse = new SkiaSharp.Views.Forms.SKCanvasView()
            {
                HeightRequest = CANVAS_HEIGHT,
            };
            canvas_pulse.PaintSurface += painter.OnPainting_Pulse_Piecewise;
            lblInfo = new Label()
            {
                Text = AppResources.calibration_step0,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HeightRequest = CANVAS_HEIGHT,
            };
            var lblMeasurement = new Label()
            {
                Text = AppResources.currentMeasurement,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
            };
            var lblExample = new Label()
            {
                Text = AppResources.example,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
            };
            var examples = UIHelper.putIntoHorizontalGrid(lblMeasurement, lblExample, new Thickness(2));
            var grid_ecg = UIHelper.putIntoHorizontalGrid(canvas_ecg, new Image { Source = ImageSource.FromFile("ECG_sample_new.png")  }, new Thickness(2));
            grid_ecg.HeightRequest = CANVAS_HEIGHT;
            var grid_pulse = UIHelper.putIntoHorizontalGrid(canvas_pulse, new Image { Source = ImageSource.FromFile("Pulse_sample_new.png")}, new Thickness(2));
            grid_pulse.HeightRequest = CANVAS_HEIGHT;
            btnNext = new Button()
            {
                Text = AppResources.next,
                AutomationId = "btnCalibration"
            };
            // The first handler in the chain; each stage handler detaches itself and attaches the
            // next, so only one stage handler is bound at a time.
            btnNext.Clicked += btnFirst_Clicked;
            var lblSBP = new Label()
            {
                Text = AppResources.SBP,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };
            entSBP = new Entry()
            {
                Placeholder = "mmHg",
                Keyboard = Keyboard.Numeric,
                IsEnabled = false,
                AutomationId = "entSBP"
            };
            // Pressing return in the systolic entry moves focus on to the diastolic entry.
            entSBP.Completed += (s, e) =>
            {
                entDBP.Focus();
            };
            var gridSBP = UIHelper.putIntoHorizontalGrid(lblSBP, entSBP, new Thickness(0, 0, 0, 0));

            var lblDBP = new Label()
            {
                Text = AppResources.DBP,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };
            entDBP = new Entry()
            {
                Placeholder = "mmHg",
                Keyboard = Keyboard.Numeric,
                IsEnabled = false,
                AutomationId = "entDBP"
            };
            entDBP.Completed += (s, e) =>
            {
                btnNext.Focus();
            };
            var gridDBP = UIHelper.putIntoHorizontalGrid(lblDBP, entDBP, new Thickness(0, 0,0, 0));
            // The reference entries start invisible and disabled and are revealed only in the stop
            // stage, once a median exists to compare against.
            slBP = new StackLayout()
            {
                Children = { gridSBP, gridDBP }
                ,
                Opacity = 0,
            };
            var separator = new BoxView
            {
                Color = Color.Gray,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 1
            };
            lblInfoVal = new Label()
            {
                Text = "",
                FontSize = 32,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };
            var stack = new StackLayout
            {
                Margin = new Thickness(10),
                Children = {
                    lblInfo,
                    separator,
                    examples,
                    grid_ecg,
                    grid_pulse,
                    slBP,
                    btnNext,
                    lblInfoVal,
                }
            };
            this.Content = new ScrollView { Content = stack };
        }

        protected override void OnDisappearing()
        {
            App.bleViewModel.nautilusCom.EcgPulseUpdated -= EcgPulseUpdated;
            App.bleViewModel.nautilusCom.HealthParamsUpdated -= HealthParamsUpdated;
            base.OnDisappearing();
        }
       

        public void EcgPulseUpdated(object sender, EcgPulseUpdatedEventArgs args)
        {
            // The views are invalidated on the main thread, since the event may be raised
            // elsewhere; repainting pulls the signal data through the painter.
            Device.BeginInvokeOnMainThread(() =>
            {
                canvas_ecg.InvalidateSurface();
                canvas_pulse.InvalidateSurface();
            });
        }

        public void HealthParamsUpdated(object sender, HealthParamsUpdatedEventArgs args)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // The label shows the invalid text in red by default and turns green only when the
                // newest entry exists and has nonzero systolic and diastolic values. An empty
                // list, a null last entry or any exception leaves the red invalid text.
                lblInfoVal.TextColor = Color.Red;
                lblInfoVal.Text = AppResources.bp_invalid;
                try
                {
                    if (App.bleViewModel.nautilusCom.healthParams.Count() != 0)
                    {
                        if(App.bleViewModel.nautilusCom.healthParams.Last() != null)
                        {
                            if(App.bleViewModel.nautilusCom.healthParams.Last().sbp != 0 && App.bleViewModel.nautilusCom.healthParams.Last().dbp != 0)
                            {
                                lblInfoVal.Text = AppResources.bp_valid;
                                lblInfoVal.TextColor = Color.Green;
                            }
                        }
                    }
                }
                catch(Exception)
                {
                    return;
                }
            });
        }

        void btnFirst_Clicked(object sender, EventArgs e)
        {
            // Swapping handlers here means the next tap runs btnNext_Clicked_Start instead of this
            // method.
            btnNext.Clicked -= btnFirst_Clicked;
            btnNext.Clicked += btnNext_Clicked_Start;

            btnNext.Text = AppResources.start;
            lblInfo.Text = AppResources.calibration_step1;
        }

        async void btnNext_Clicked_Start(object sender, EventArgs e)
        {
            btnNext.Clicked -= btnNext_Clicked_Start;
            btnNext.Clicked += btnNext_Clicked_Stop;

            btnNext.Text = AppResources.stop;
            lblInfo.Text = AppResources.calibration_step2;

            // Marks the start of calibration in the data model before the sensor is reconfigured.
            App.dataModel.setFIFEvent(FIFEvent.eventCode.startCalib);

            var currUser = App.bleViewModel.currentUser;
            // A gain of 1 and offsets of 0 are sent, so the readings taken during the measurement
            // are not shifted by a previous calibration. The btnNext_Clicked_Next arithmetic
            // relies on these offsets being 0.
            currUser.gainSys = 1.0f;
            currUser.gainDia = 1.0f;
            currUser.offsetSys = 0;
            currUser.offsetDia = 0;
            App.bleViewModel.nautilusCom.setUserData(currUser.toUserData_t());
            await Task.Delay(100);
        }

        void btnNext_Clicked_Stop(object sender, EventArgs e)
        {
            btnNext.Clicked -= btnNext_Clicked_Stop;
            btnNext.Clicked += btnNext_Clicked_Next;

            btnNext.Text = AppResources.next;
            lblInfo.Text = AppResources.calibration_step3;

            // The entries are enabled here so the reference reading can be typed while the next
            // tap is awaited.
            slBP.Opacity = 1;
            entSBP.IsEnabled = true;
            entDBP.IsEnabled = true;
       
            // The median comes from NautilusCalc, called with 20. Both its values are logged as a
            // calculation event before the stop marker.
            BloodPressure result = NautilusCalc.GetMedianBP(20);

            medianSBP = result.systolic;
            medianDBP = result.diastolic;

            App.dataModel.setCalculationEvent(medianSBP, medianDBP);
            App.dataModel.setFIFEvent(FIFEvent.eventCode.stopCalib);
        }

        async void btnNext_Clicked_Next(object sender, EventArgs e)
        {
            // The median and the typed reference are validated separately, and both must pass for
            // the calibration to be accepted.
            BloodPressure bpMedian = new BloodPressure(medianSBP, medianDBP);
            BPValidator validator = new BPValidator();
            var resultsMedian = validator.Validate(bpMedian);
            bool isValidMedian = resultsMedian.IsValid;

            int enteredSBP, enteredDBP;
            // A blank or non-numeric entry leaves the value at 0. That 0 is still validated and
            // logged as the calibration event.
            int.TryParse(entSBP.Text, out enteredSBP);
            int.TryParse(entDBP.Text, out enteredDBP);
            BloodPressure bpRef = new BloodPressure(enteredSBP, enteredDBP);
            var results = validator.Validate(bpRef);
            bool isValid = results.IsValid;

            App.dataModel.setCalibrationEvent(bpRef.systolic, bpRef.diastolic);

            if (isValid == true && isValidMedian == true)
            {
                var currUser = App.bleViewModel.currentUser;
                currUser.bpRef = bpRef;
                currUser.bpMedian = bpMedian;
                // The offset moves by reference minus median. For example, median 130/85 and
                // reference 120/80 give deltas of -10 and -5. If the offsets still hold the 0 set
                // at start, they become -10 and -5, with gains kept at 1.
                int deltaSBP = bpRef.systolic - bpMedian.systolic;
                int deltaDBP = bpRef.diastolic - bpMedian.diastolic;
                currUser.offsetSys += deltaSBP;
                currUser.offsetDia += deltaDBP;

                currUser.gainSys = 1;
                currUser.gainDia = 1;

                currUser.isCalibrated = true;
                // The date is stored as text in the current culture's default DateTime format.
                currUser.calibrationDate = DateTime.Now.ToString();

                // The user is saved to the database before it is sent to the sensor; the page is
                // popped only after both. A second tap meanwhile finds no handler.
                btnNext.Clicked -= btnNext_Clicked_Next;
                await App.Database.SaveUserAsync(currUser);
                App.bleViewModel.nautilusCom.setUserData(currUser.toUserData_t());
                await Task.Delay(100);

                // When enabled, the data model is also handed the measured median, not the entered
                // reference.
                if(App.dataModel.StopRMEnabled)
                {
                    App.dataModel.stopRMwithBP(bpMedian);
                }

                // Popping the page raises OnDisappearing, which removes the event subscriptions.
                await Navigation.PopAsync();

            }
            else
            {
                // On failure the handler stays attached, so the user can correct the entries and
                // tap again. Gains and offsets are zeroed and sent to the sensor, and isCalibrated
                // is left unchanged.
                var currUser = App.bleViewModel.currentUser;
                currUser.gainSys = 0;
                currUser.gainDia = 0;
                currUser.offsetSys = 0;
                currUser.offsetDia = 0;
                App.bleViewModel.nautilusCom.setUserData(currUser.toUserData_t());
                await Task.Delay(100);

                // The alert lists the measured median, then the entered reference, each followed
                // by its validator's error messages, one per line.
                string txt = "";
                txt += "Measured BP: " + medianSBP + " / " + medianDBP + "\n";
                foreach (var error in resultsMedian.Errors)
                {
                    txt += error.ErrorMessage + "\n";
                }
                txt += "\nEntered BP: " + bpRef.systolic + " / " + bpRef.diastolic + "\n";
                foreach (var error in results.Errors)
                {
                    txt += error.ErrorMessage + "\n";
                }

                await DisplayAlert(AppResources.Error, txt, AppResources.OK);
            }
        }

        /// <summary>
        /// Moves focus from the systolic entry to the diastolic entry, the same step the lambda
        /// attached to entSBP.Completed takes.
        /// </summary>
        void HandleSBPComplete(object s, EventArgs e)
        {
            entDBP.Focus();
        }

        /// <summary>
        /// Moves focus from the diastolic entry to the button, the same step the lambda attached to
        /// entDBP.Completed takes.
        /// </summary>
        void HandleDBPComplete(object s, EventArgs e)
        {
            btnNext.Focus();
        }
    }
}
