/*
 * Runs a two-point blood pressure calibration as a short wizard driven by a single button. The
 * constructor builds the layout and subscribes to device events: one redraws the ECG and pulse
 * canvases, the other shows whether the latest health parameters carry nonzero SBP and DBP.
 * OnDisappearing removes both subscriptions. Each tap runs the next handler in turn: intro, start
 * recording, stop and take the median, then save. The stop step stores the median in medianSBP and
 * medianDBP. The final step compares that median with the typed reference values to update the
 * current user's gain and offset for each channel, saves the user, sends the data to the device
 * and leaves the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using SkiaSharp.Views.Forms;
using Acr.UserDialogs;

namespace Nautilus
{
	public class TwoPointCalibrationPage : ContentPage
	{
		SKCanvasView canvas_ecg;
		SKCanvasView canvas_pulse;

		/// <summary>
		/// Set once in the constructor to 15% of the screen height and shared by the info label,
		/// both canvases and their sample-image grids.
		/// </summary>
		double CANVAS_HEIGHT;

		StackLayout slBP;
		Entry entSBP, entDBP;
		Button btnNext;
		Label lblInfo, lblInfoVal;
		/// <summary>
		/// Filled by the stop step and read by the final step to build the measured median, so they
		/// are only meaningful after Stop has been tapped.
		/// </summary>
		int medianSBP;
		int medianDBP;

		List<BloodPressure> listOfBP;

		public TwoPointCalibrationPage()
		{
			CANVAS_HEIGHT = App.ScreenHeight * 0.15;
			Title = AppResources.Title_TwoPointCalibrationPage;

			SignalPainter sp = new SignalPainter();
			listOfBP = new List<BloodPressure>();

			// These handlers stay attached while the page is shown and are removed in
			// OnDisappearing, which keeps the device object from calling into a page that is gone.
			App.bleViewModel.nautilusCom.EcgPulseUpdated += EcgPulseUpdated;
			App.bleViewModel.nautilusCom.HealthParamsUpdated += HealthParamsUpdated;

			lblInfo = new Label { Text = AppResources.calibration_twoPoint_step0, FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), HeightRequest = CANVAS_HEIGHT };
			lblInfoVal = new Label { Text = AppResources.displayLabelText, FontSize = 32, HorizontalOptions = LayoutOptions.FillAndExpand, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };

			// start
			btnNext = new Button { Text = AppResources.next, AutomationId = "btnCalibration" };
			btnNext.Clicked += btnFirst_Clicked;

			canvas_ecg = new SKCanvasView { HeightRequest = CANVAS_HEIGHT };
			canvas_ecg.PaintSurface += sp.OnPainting_ECG_Piecewise;

			canvas_pulse = new SKCanvasView { HeightRequest = CANVAS_HEIGHT };
			canvas_pulse.PaintSurface += sp.OnPainting_Pulse_Piecewise;

			// input
			Label lblMeasurement = new Label
			{
				Text = AppResources.currentMeasurement,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HorizontalTextAlignment = TextAlignment.Center,
			};
			Label lblExample = new Label
			{
				Text = AppResources.example,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HorizontalTextAlignment = TextAlignment.Center
			};
			var gridMeasure = UIHelper.putIntoHorizontalGrid(lblMeasurement, lblExample, new Thickness());

			var gridECG = UIHelper.putIntoHorizontalGrid(canvas_ecg, new Image { Source = ImageSource.FromFile("ECG_sample_new.png") }, new Thickness());
			gridECG.HeightRequest = CANVAS_HEIGHT;

			var gridPulse = UIHelper.putIntoHorizontalGrid(canvas_pulse, new Image { Source = ImageSource.FromFile("Pulse_sample_new.png") }, new Thickness());
			gridPulse.HeightRequest = CANVAS_HEIGHT;

			entSBP = new Entry { AutomationId = "entSBP", Placeholder = "mmHg", Keyboard = Keyboard.Numeric, IsEnabled = false };
			var labelSBP = new Label
			{
				Text = AppResources.SBP,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center
			};

			var gridSBP = UIHelper.putIntoHorizontalGrid(labelSBP, entSBP, new Thickness(0, 0, 0, 0));

			entDBP = new Entry { AutomationId = "entDBP", Placeholder = "mmHg", Keyboard = Keyboard.Numeric, IsEnabled = false };
			var labelDBP = new Label
			{
				Text = AppResources.DBP,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center
			};
			var gridDBP = UIHelper.putIntoHorizontalGrid(labelDBP, entDBP, new Thickness(0, 0, 0, 0));

			// Pressing Completed moves focus from SBP to DBP and then to the button, so the
			// keyboard flow follows the form order.
			entSBP.Completed += (s, e) => { entDBP.Focus(); };
			entDBP.Completed += (s, e) => { btnNext.Focus(); };

			// Starts invisible, with both entries disabled; btnNext_Clicked_Stop reveals and
			// enables them once a median exists to calibrate against.
			slBP = new StackLayout { Children = { gridSBP, gridDBP }, Opacity = 0 };

			BoxView bxvLine = new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, Color = Color.Gray };

			var stackLayout = new StackLayout()
			{
				Children =
				{
					lblInfo,
					bxvLine,
					gridMeasure,
					gridECG,
					gridPulse,
					slBP,
					btnNext,
					lblInfoVal
				},
				Margin = new Thickness(10)
			};

			this.Content = new ScrollView { Content = stackLayout };
		}

		protected override void OnDisappearing()
		{
			App.bleViewModel.nautilusCom.EcgPulseUpdated -= EcgPulseUpdated;
			App.bleViewModel.nautilusCom.HealthParamsUpdated -= HealthParamsUpdated;
			base.OnDisappearing();
		}

		public void EcgPulseUpdated(object sender, EcgPulseUpdatedEventArgs args)
		{
			// Device events may arrive off the UI thread, so the redraw is posted to the main
			// thread; the painters draw the data themselves.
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
				// Defaults to red and invalid first, so an empty list, a zero value or an
				// exception during the check all leave the label showing invalid.
				lblInfoVal.TextColor = Color.Red;
				lblInfoVal.Text = AppResources.bp_invalid;
				try
				{
					if (App.bleViewModel.nautilusCom.healthParams.Count() != 0 && App.bleViewModel.nautilusCom.healthParams.Last().sbp != 0 && App.bleViewModel.nautilusCom.healthParams.Last().dbp != 0)
					{
						lblInfoVal.Text = AppResources.bp_valid;
						lblInfoVal.TextColor = Color.Green;
					}
				}
				catch (Exception)
				{
					//wait, needed for sync
				}
			});
		}

		/// <summary>
		/// The button walks through four handlers; each one unhooks itself and hooks the next (the
		/// last hooks none), so at most one handler is attached at a time.
		/// </summary>
		void btnFirst_Clicked(object sender, EventArgs e)
		{
			btnNext.Clicked -= btnFirst_Clicked;
			btnNext.Clicked += btnNext_Clicked_Start;
			btnNext.Text = AppResources.start;
			lblInfo.Text = AppResources.calibration_step1;
		}

		void btnNext_Clicked_Start(object sender, EventArgs e)
		{
			btnNext.Clicked -= btnNext_Clicked_Start;
			btnNext.Clicked += btnNext_Clicked_Stop;
			btnNext.Text = AppResources.stop;

			lblInfo.Text = AppResources.calibration_step2;

			App.dataModel.setFIFEvent(FIFEvent.eventCode.start2PCalib);
		}

		void btnNext_Clicked_Stop(object sender, EventArgs e)
		{
			btnNext.Clicked -= btnNext_Clicked_Stop;
			btnNext.Clicked += btnNext_Clicked_Next;
			btnNext.Text = AppResources.next;

			lblInfo.Text = AppResources.calibration_step3;

			slBP.Opacity = 1;
			entSBP.IsEnabled = true;
			entDBP.IsEnabled = true;

			// The median is stored in fields rather than locals because the next tap, not this
			// one, uses it for calibration.
			BloodPressure bp = NautilusCalc.GetMedianBP(20);
			medianSBP = bp.systolic;
			medianDBP = bp.diastolic;

			App.dataModel.setCalculationEvent(medianSBP, medianDBP);
			App.dataModel.setFIFEvent(FIFEvent.eventCode.stop2PCalib);
		}

		async void btnNext_Clicked_Next(object sender, EventArgs e)
		{
			// Both branches below leave the page, so a second tap during the save does nothing.
			btnNext.Clicked -= btnNext_Clicked_Next;

			//Do medianMeasureBP for validation
			BloodPressure bpMedian = new BloodPressure(medianSBP, medianDBP);
			// If the measured median fails validation, the else branch runs and the user's gain
			// and offset are left unchanged.
			Boolean bloodPressureValid = new BPValidator().Validate(bpMedian).IsValid;

			// TryParse leaves 0 on an empty or non-numeric entry; a 0 reference fails the range
			// checks and is treated as invalid.
			int.TryParse(entSBP.Text, out int enteredSBP);
			int.TryParse(entDBP.Text, out int enteredDBP);
			BloodPressure bp = new BloodPressure(enteredSBP, enteredDBP);
			// The entered reference is logged before any check, so it is recorded even when
			// calibration is rejected.
			App.dataModel.setCalibrationEvent(bp.systolic, bp.diastolic);

			if (bloodPressureValid)
			{
				bool isValid_SBPCalib = false;
				bool isValid_DBPCalib = false;

				User curr_user = App.bleViewModel.currentUser;

				float divider = 0;
				float numerator = 0;

				// The validity check computes the same divider and numerator with the user's
				// current offset, so a passing check guarantees |divider| >= 10 and the division
				// below cannot be by zero.
				if (checkIf2PCSystolicIsValid(bp, bpMedian))
				{
					//SBP
					divider = bpMedian.systolic - curr_user.offsetSys - curr_user.bpMedian.systolic;
					numerator = bp.systolic - curr_user.bpRef.systolic;

					curr_user.gainSys = numerator / divider;
					// The (int) cast truncates toward zero. With gain 1.05 and median 130, 136.5
					// becomes 136, so the offset is 140 - 136 = 4.
					curr_user.offsetSys = bp.systolic - (int)(curr_user.gainSys * bpMedian.systolic);

					isValid_SBPCalib = true;
				}
				else
				{
					App.dataModel.setFIFEvent(FIFEvent.eventCode.calibInvalidSBP);
				}

				if (checkIf2PCDiastolicIsValid(bp, bpMedian))
				{
					//DBP
					divider = bpMedian.diastolic - curr_user.offsetDia - curr_user.bpMedian.diastolic;
					numerator = bp.diastolic - curr_user.bpRef.diastolic;
					curr_user.gainDia = numerator / divider;
					curr_user.offsetDia = bp.diastolic - (int)(curr_user.gainDia * bpMedian.diastolic);

					isValid_DBPCalib = true;
				}
				else
				{
					App.dataModel.setFIFEvent(FIFEvent.eventCode.calibInvalidDBP);
				}

				// A partial result is still saved. If only one channel passed, that channel's new
				// gain and offset are persisted and sent, and the other keeps its previous values.
				if ((isValid_SBPCalib || isValid_DBPCalib))
				{
					// ToString uses the current culture's date format, so the stored text varies
					// by device locale.
					curr_user.calibrationDate = DateTime.Now.ToString();
					await App.Database.SaveUserAsync(curr_user);
					App.bleViewModel.nautilusCom.setUserData(curr_user.toUserData_t());

					await Task.Delay(100);    // Prevents data from being sent in 1000Hz.
				}

				if( !(isValid_SBPCalib && isValid_DBPCalib) )
				{
					UserDialogs.Instance.Toast(AppResources.calibrationInvalid);
				}

				// Runs on both the valid and invalid paths, always with the measured median rather
				// than the entered reference.
				if (App.dataModel.StopRMEnabled)
				{
					App.dataModel.stopRMwithBP(bpMedian);
				}

				await this.Navigation.PopAsync();
			}
			else
            {
                UserDialogs.Instance.Toast(AppResources.calibrationInvalid);
				App.dataModel.setFIFEvent(FIFEvent.eventCode.calibInvalidSBP);
				App.dataModel.setFIFEvent(FIFEvent.eventCode.calibInvalidDBP);

				if (App.dataModel.StopRMEnabled)
				{
					App.dataModel.stopRMwithBP(bpMedian);
				}

				await this.Navigation.PopAsync();
            }
		}

		private Boolean checkIf2PCSystolicIsValid(BloodPressure bpRef, BloodPressure bpMeas)
		{
			User curr_user = App.bleViewModel.currentUser;

			//test SBP - 2PC
			float divider_SBP = (bpMeas.systolic - curr_user.offsetSys - curr_user.bpMedian.systolic);
			float numerator_SBP = bpRef.systolic - curr_user.bpRef.systolic;
			// Defaults to 1 when the divider is zero, but the |divider| >= 10 test below still
			// rejects that case.
			float calibGain_SBP = 1;

			if (divider_SBP != 0)
			{
				calibGain_SBP = numerator_SBP / divider_SBP;
			}

			// Requires a reference between 70 and 250 exclusive, a gain strictly between 0 and
			// 2.5, and a divider and numerator with the same sign, each at least 10 in size.
			// Example: divider 20 and numerator -15 fail on the sign test even though both sizes
			// pass.
			if ((bpRef.systolic > 70) && (bpRef.systolic < 250) && (calibGain_SBP > 0) && (calibGain_SBP < 2.5) && (Math.Sign(divider_SBP) == Math.Sign(numerator_SBP))
				&& Math.Abs(divider_SBP) >= 10 && Math.Abs(numerator_SBP) >= 10)
			{
				return true;
			}

			return false;
		}

		private Boolean checkIf2PCDiastolicIsValid(BloodPressure bpRef, BloodPressure bpMeas)
		{
			User curr_user = App.bleViewModel.currentUser;

			//test DBP - 2PC
			float divider_DBP = (bpMeas.diastolic - curr_user.offsetDia - curr_user.bpMedian.diastolic);
			float numerator_DBP = bpRef.diastolic - curr_user.bpRef.diastolic;
			float calibGain_DBP = 1;

			if (divider_DBP != 0)
			{
				calibGain_DBP = numerator_DBP / divider_DBP;
			}

			// Unlike the systolic check, this one allows a negative gain down to -2.5 and has no
			// sign-match test. The reference must be between 30 and 150 exclusive.
			if ((bpRef.diastolic > 30) && (bpRef.diastolic < 150) && (calibGain_DBP > -2.5) && (calibGain_DBP < 2.5)
			 && Math.Abs(divider_DBP) >= 10 && Math.Abs(numerator_DBP) >= 10)
			{
				return true;
			}

			return false;
		}
	}
}
