/*
 * Shows a user's blood-pressure history as a tabbed page: one tab plots systolic and diastolic
 * readings against time, and the other shows one-month heat-map strips for SBP, DBP and PWV above
 * a shared colour legend. The constructor builds every plot and fills the heat maps once, from
 * demo values or from daily averages of the current user's stored measurements. Each time the page
 * appears, the line series are rebuilt from the stored measurements and the time axis is recreated
 * for the chosen timeframe. Live readings from the device event are then appended and the time
 * window is slid forward. Size changes switch the whole layout between portrait and landscape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Nautilus
{
    /// <summary>
    /// Holds each chart as a PlotView/PlotModel pair; the layout methods resize the views, and the
    /// event and axis code change the models, then call InvalidatePlot to redraw.
    /// </summary>
    public class HistoryPage : TabbedPage
    {
        PlotView pvBPvalue;
        PlotModel pmBPvalue;

        PlotView pvSBPtendency;
        PlotModel pmSBPtendency;

        PlotView pvDBPtendency;
        PlotModel pmDBPtendency;

        PlotView pvLegend;
        PlotModel pmLegend;

        PlotView pvPWVtendency;
        PlotModel pmPWVtendency;
        /// <summary>
        /// With one segment per day the heat maps have 31 cells whose centres run from -30 to 0, so
        /// the limits add half a cell on each side: 0.5 and 0.5 - 31 = -30.5.
        /// </summary>
        private const float ABS_MAX = 0.5f;
        private const float ABS_MIN = ABS_MAX - 31f;
        /// <summary>
        /// Passed to getAvgMeasurementOfLastMonth; the heat-map X range stays -30..0 whatever the
        /// value, so more segments only make each cell narrower.
        /// </summary>
        private const int SEGMENTS_PER_DAY = 1;

        /// <summary>
        /// Fixed mmHg range of the left axis of the line chart.
        /// </summary>
        private const int BP_DISPLAY_MIN = 0;
        private const int BP_DISPLAY_MAX = 250;

        /// <summary>
        /// Current timeframe of the line chart; loadXAxis sets it from Settings, and
        /// HealthParamsUpdated reads it to keep the same window length as new points arrive.
        /// </summary>
        EnumAxis axis;

        LineSeries lsSBP, lsDBP;
        /// <summary>
        /// Recreated by every loadXAxis call; added after yAxis, so it is always Axes[1] of
        /// pmBPvalue, the index the other methods use.
        /// </summary>
        DateTimeAxis xAxis;
        LinearAxis yAxis;

        StackLayout slTendencyPlots;
        StackLayout slGraphs;

        /// <summary>
        /// Last size passed to OnSizeAllocated, kept so the layout is only reapplied when the size
        /// really changes; the landscape layout scales from these values.
        /// </summary>
        double width;
        double height;

        public HistoryPage()
        {
            // The subscription is made once for the page's life; readings arriving before the
            // first OnAppearing reach HealthParamsUpdated before the time axis exists.
            App.bleViewModel.nautilusCom.HealthParamsUpdated += HealthParamsUpdated;


            BoxView hr_sep = new BoxView
            {
                HeightRequest = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Color = Color.Gray,
            };
            BoxView hr_sep2 = new BoxView
            {
                HeightRequest = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Color = Color.Gray,
            };

            //Graph the blood pressure measurements.
            pmBPvalue = new PlotModel
            {
                Title = AppResources.bloodPressure,
                LegendPlacement = LegendPlacement.Inside,
                LegendPosition = LegendPosition.TopRight,
                PlotMargins = new OxyThickness(40, 0, 40, 40),
            };


            // Placeholder until loadXAxis reads the real timeframe from Settings in OnAppearing.
            axis = EnumAxis.None;

            // Added first, so it stays Axes[0] and the time axis added later is Axes[1].
            yAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = "mmHg",
                Minimum = BP_DISPLAY_MIN,
                Maximum = BP_DISPLAY_MAX,

                IsZoomEnabled = false,
                IsPanEnabled = false,
            };
            pmBPvalue.Axes.Add(yAxis);

            lsSBP = new LineSeries
            {
                Title = AppResources.SBP,
                Color = OxyColors.Red,
            };

            lsDBP = new LineSeries
            {
                Title = AppResources.DBP,
                Color = OxyColors.Blue,
            };

            pmBPvalue.Series.Add(lsSBP);
            pmBPvalue.Series.Add(lsDBP);
            pmBPvalue.IsLegendVisible = true;

            pvBPvalue = new PlotView
            {
                Model = pmBPvalue,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill,
                HeightRequest = App.ScreenHeight * 0.7,
            };


            //Graph the daily averages over the last month.
            pmSBPtendency = new PlotModel
            {
                PlotMargins = new OxyThickness(40, 0, 40, 20),

                Title = AppResources.SBP_long,
                TitleFontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
            };
            // The left category axis has no items, so it spans the strip's single row without
            // labels.
            pmSBPtendency.Axes.Add(new CategoryAxis { Position = AxisPosition.Left, IsPanEnabled = false, IsZoomEnabled = false });
            pmSBPtendency.Axes.Add(new OxyPlot.Axes.LinearAxis { Position = AxisPosition.Bottom, IsPanEnabled = false, IsZoomEnabled = false, AbsoluteMinimum = ABS_MIN, AbsoluteMaximum = ABS_MAX });

            // 180 palette colours over 70..250 give one colour per mmHg; a 0 from a day without
            // readings lies below Minimum and is drawn in the white LowColor.
            pmSBPtendency.Axes.Add(new OxyPlot.Axes.LinearColorAxis
            {
                Palette = OxyPalettes.Jet(180),
                Minimum = 70,
                Maximum = 250,
                LowColor = OxyColor.FromRgb(255, 255, 255),

                IsPanEnabled = false,
                IsZoomEnabled = false,
            });



            Measurement[] measurements;
            // Both sources return one Measurement per day, oldest first, 31 in total with one
            // segment per day.
            if (Settings.DemoData)
            {
                measurements = getDemoMeasurements();
            }
            else
            {
                measurements = getAvgMeasurementOfLastMonth(SEGMENTS_PER_DAY);
            }

            int cnt_measurements = measurements.Count();
            // The first index runs along X (one entry per day), the second along Y; both Y entries
            // get the same value, so the strip is one uniform band from Y0 to Y1 and interpolation
            // only blends between neighbouring days.
            double[,] data_systolic = new double[cnt_measurements, 2];

            for (int i = 0; i < cnt_measurements; i++)
            {
                data_systolic[i, 0] = measurements[i].sbp; //SBP
                data_systolic[i, 1] = measurements[i].sbp; //SBP
            }

            // X0 and X1 are the centres of the first and last cells, so index 0 sits at day -30
            // and the last index at day 0, which is today.
            HeatMapSeries s = new HeatMapSeries
            {
                X0 = -30,
                X1 = 0,
                Y0 = 0,
                Y1 = 1,
                Interpolate = true,
                RenderMethod = HeatMapRenderMethod.Bitmap,
                Data = data_systolic
            };
            pmSBPtendency.Series.Add(s);

            pvSBPtendency = new PlotView
            {
                Model = pmSBPtendency,
                VerticalOptions = LayoutOptions.Fill,
            };

            //DBP
            pmDBPtendency = new PlotModel
            {
                PlotMargins = new OxyThickness(40, 0, 40, 20),

                Title = AppResources.DBP_long,
                TitleFontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
            };
            pmDBPtendency.Axes.Add(new CategoryAxis { Position = AxisPosition.Left, IsPanEnabled = false, IsZoomEnabled = false });
            pmDBPtendency.Axes.Add(new OxyPlot.Axes.LinearAxis { Position = AxisPosition.Bottom, IsPanEnabled = false, IsZoomEnabled = false, AbsoluteMinimum = ABS_MIN, AbsoluteMaximum = ABS_MAX });

            // Range 30..150 mmHg with 120 colours again gives one colour per mmHg; zeros from days
            // without readings show white.
            pmDBPtendency.Axes.Add(new OxyPlot.Axes.LinearColorAxis
            {
                Palette = OxyPalettes.Jet(120),
                Minimum = 50 - 20,
                Maximum = 170 - 20,
                LowColor = OxyColor.FromRgb(255, 255, 255),

                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            // Built the same way as the systolic data: one entry per day, duplicated across both Y
            // rows.
            double[,] data_diastolic = new double[cnt_measurements, 2];

            for (int i = 0; i < cnt_measurements; i++)
            {
                data_diastolic[i, 0] = measurements[i].dbp; //DBP
                data_diastolic[i, 1] = measurements[i].dbp; //DBP
            }

            HeatMapSeries s2 = new HeatMapSeries
            {
                X0 = -30,
                X1 = 0,
                Y0 = 0,
                Y1 = 1,
                Interpolate = true,
                RenderMethod = HeatMapRenderMethod.Bitmap,
                Data = data_diastolic
            };
            pmDBPtendency.Series.Add(s2);

            pvDBPtendency = new PlotView
            {
                Model = pmDBPtendency,
                VerticalOptions = LayoutOptions.Fill,
            };

            //PWV
            pmPWVtendency = new PlotModel
            {
                PlotMargins = new OxyThickness(40, 0, 40, 40),

                Title = AppResources.PWV_long,
                TitleFontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
            };
            pmPWVtendency.Axes.Add(new CategoryAxis { Position = AxisPosition.Left, IsPanEnabled = false, IsZoomEnabled = false });

            // 1000 colours over 300..1300 give one colour per PWV unit; zero values fall below
            // Minimum and show white.
            pmPWVtendency.Axes.Add(new OxyPlot.Axes.LinearColorAxis
            {
                Palette = OxyPalettes.Jet(1000),
                Minimum = 300,
                Maximum = 1300,

                    
                LowColor = OxyColor.FromRgb(255, 255, 255),

                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            // The axis keeps the same absolute -30.5..0.5 limits as the other strips so all three
            // line up by day.
            pmPWVtendency.Axes.Add(new OxyPlot.Axes.LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = AppResources.days,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                AbsoluteMinimum = ABS_MIN,
                AbsoluteMaximum = ABS_MAX
            });


            double[,] data_pwv = new double[cnt_measurements, 2];

            for (int i = 0; i < cnt_measurements; i++)
            {
                data_pwv[i, 0] = measurements[i].pwv; //PWV 
                data_pwv[i, 1] = measurements[i].pwv; //PWV 
            }

            HeatMapSeries s3 = new HeatMapSeries
            {
                X0 = -30,
                X1 = 0,
                Y0 = 0,
                Y1 = 1,
                Interpolate = true,
                RenderMethod = HeatMapRenderMethod.Bitmap,
                Data = data_pwv
            };
            pmPWVtendency.Series.Add(s3);

            pvPWVtendency = new PlotView
            {
                Model = pmPWVtendency,
                VerticalOptions = LayoutOptions.Fill,
            };

            //Legend
            pmLegend = new PlotModel
            {
                PlotMargins = new OxyThickness(App.ScreenWidth * 0.4, 0, App.ScreenWidth * 0.4, 0),
            };
            // Five labels on a category axis limited to 0..4, matching the heat map's Y0..Y1, so
            // the first label sits at the bottom next to the lowest palette colour.
            pmLegend.Axes.Add(new CategoryAxis { Position = AxisPosition.Left, ItemsSource = new[] { AppResources.legend_verylow, AppResources.legend_low, AppResources.legend_normal, AppResources.legend_high, AppResources.legend_veryhigh }, IsPanEnabled = false, IsZoomEnabled = false, AbsoluteMaximum = 4, AbsoluteMinimum = 0 });
            pmLegend.Axes.Add(new CategoryAxis { Position = AxisPosition.Bottom, IsPanEnabled = false, IsZoomEnabled = false });

            pmLegend.Axes.Add(new OxyPlot.Axes.LinearColorAxis
            {
                Palette = OxyPalettes.Jet(100),
                Minimum = 1,
                Maximum = 100,

                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            // Values 0..99 run along the second index, which is the Y direction, so the colour
            // changes from bottom to top; both X entries are equal, giving a uniform horizontal
            // band.
            double[,] data_legend = new double[2, 100];
            for (int i = 0; i < 100; i++)
            {
                data_legend[0, i] = i;
                data_legend[1, i] = i;
            }

            HeatMapSeries s4 = new HeatMapSeries
            {
                X0 = 0,
                X1 = 1,
                Y0 = 0,
                Y1 = 4,
                Interpolate = true,
                RenderMethod = HeatMapRenderMethod.Bitmap,
                Data = data_legend
            };
            pmLegend.Series.Add(s4);

            pvLegend = new PlotView
            {
                Model = pmLegend,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill,
                HeightRequest = App.ScreenHeight * 0.25,
                WidthRequest = App.ScreenWidth * 0.02,
            };

            // The three strips share one vertical stack so that, in landscape, slGraphs can place
            // them as one column beside the legend.
            slTendencyPlots = new StackLayout
            {
                Children =
                {
                    pvSBPtendency,
                    pvDBPtendency,
                    pvPWVtendency,
                },
            };

            // Its orientation is switched by the layout methods: vertical puts the legend below
            // the strips, horizontal puts it to their right.
            slGraphs = new StackLayout
            {
                Children =
                {
                    slTendencyPlots,
                    pvLegend,
                },
            };


            // First tab: the live line chart, wrapped in a ScrollView because its height is set
            // from the screen size.
            Children.Add(new ContentPage
            {
                Title = AppResources.graph_BPval,
                Icon = "ic_info_outline_black_24dp.png",
                Content = new ScrollView
                {
                    Content = new StackLayout
                    {
                        Children =
                        {
                            pvBPvalue,
                        }
                    }
                },
            });

            // Second tab: the tendency strips with their legend.
            Children.Add(new ContentPage
            {
                Title = AppResources.graph_tendencies,
                Icon = "ic_info_outline_black_24dp.png",
                Content = new ScrollView
                {
                    Content = slGraphs,
                },
            });
        }

        /// <summary>
        /// Returns 31 fixed entries, one per day oldest first, matching the length of
        /// getAvgMeasurementOfLastMonth with one segment; the all-zero entries act as days without
        /// readings and show white in the heat maps.
        /// </summary>
        private Measurement[] getDemoMeasurements()
        {
            List<Measurement> measurements = new List<Measurement>();

            Measurement m = new Measurement();
            m.sbp = 120; m.dbp = 80; m.pwv = 800;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 125; m.dbp = 85; m.pwv = 900;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 0; m.dbp = 0; m.pwv = 0;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 117; m.dbp = 77; m.pwv = 777;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 120; m.dbp = 80; m.pwv = 800;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 140; m.dbp = 100; m.pwv = 1004;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 140; m.dbp = 110; m.pwv = 900;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 0; m.dbp = 0; m.pwv = 0;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 120; m.dbp = 75; m.pwv = 850;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 112; m.dbp = 70; m.pwv = 805;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 150; m.dbp = 105; m.pwv = 975;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 135; m.dbp = 95; m.pwv = 870;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 121; m.dbp = 85; m.pwv = 850;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 130; m.dbp = 75; m.pwv = 880;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 0; m.dbp = 0; m.pwv = 0;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 130; m.dbp = 80; m.pwv = 860;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 133; m.dbp = 90; m.pwv = 870;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 145; m.dbp = 100; m.pwv = 1009;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 110; m.dbp = 70; m.pwv = 712;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 90; m.dbp = 70; m.pwv = 750;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 0; m.dbp = 0; m.pwv = 0;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 160; m.dbp = 110; m.pwv = 995;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 140; m.dbp = 95; m.pwv = 975;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 120; m.dbp = 80; m.pwv = 800;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 125; m.dbp = 83; m.pwv = 820;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 135; m.dbp = 90; m.pwv = 840;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 0; m.dbp = 0; m.pwv = 0;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 114; m.dbp = 80; m.pwv = 750;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 123; m.dbp = 75; m.pwv = 800;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 121; m.dbp = 73; m.pwv = 820;
            measurements.Add(m);
            m = new Measurement();
            m.sbp = 170; m.dbp = 110; m.pwv = 1100;
            measurements.Add(m);

            return measurements.ToArray();
        }

        /// <summary>
        /// Returns 31 × segments averages, ordered by day from 30 days ago to today and by segment
        /// within a day; with segments = 1 that is 31 entries.
        /// </summary>
        private Measurement[] getAvgMeasurementOfLastMonth(int segments)
        {
            List<Measurement> measurements = new List<Measurement>();

            DateTime current;
            DateTime lowerLimit;
            DateTime upperLimit;

            // Integer division: 1 gives 24 h, 2 gives 12 h, and 5 gives 4 h, in which case the
            // last segment stretches from 16:00 to the end of the day.
            int hrsPerSegment = 24 / segments;
            for (int daysOffset = 30; daysOffset >= 0; daysOffset--)
            {
                // Only the date of current is used below, so the time of day at which the page is
                // built does not shift the windows.
                current = DateTime.Now.AddDays(-daysOffset);
                for (int segment = 1; segment <= segments; segment++)
                {
                    lowerLimit = new DateTime(current.Year, current.Month, current.Day, (hrsPerSegment * (segment - 1)), 0, 0);
                    // The last segment ends at 23:59:59 instead of using hour 24, which a DateTime
                    // constructor would not accept; for one segment the window is 00:00:00 to
                    // 23:59:59.
                    if (segment != segments)
                    {
                        upperLimit = new DateTime(current.Year, current.Month, current.Day, (hrsPerSegment * (segment)), 0, 0);
                    }
                    else
                    {
                        upperLimit = new DateTime(current.Year, current.Month, current.Day, 23, 59, 59);
                    }
                    measurements.Add(getAvgMeasurementInRange(lowerLimit, upperLimit));
                }
            }

            return measurements.ToArray();
        }

        /// <summary>
        /// Returns a new Measurement whose listed fields hold averages of the current user's
        /// readings between both limits, inclusive; when there is no user, no list or no reading in
        /// range, the new Measurement is returned unchanged.
        /// </summary>
        private Measurement getAvgMeasurementInRange(DateTime lowerLimit, DateTime upperLimit)
        {
            Measurement measurement = new Measurement();
            if (App.bleViewModel.currentUser != null && App.bleViewModel.currentUser.measurements != null)
            {
                // Both bounds are inclusive, so with two segments a reading at exactly 12:00:00
                // falls into both the first and the second window.
                List<Measurement> measurements = App.bleViewModel.currentUser.measurements.Where(m => m.datetime >= lowerLimit && m.datetime <= upperLimit).ToList();
                if (measurements != null && measurements.Count() != 0)
                {
                    IEnumerable<Measurement> validList;
                    
                    // Each parameter is averaged on its own and ignores readings where that value
                    // is zero or below, so a reading with only a pulse wave value still adds to
                    // the PWV average without pulling SBP down.
                    validList = measurements.Where(m => m.sbp > 0);
                    if (validList != null && validList.Count() != 0)
                    {
                        // The cast truncates: readings of 121 and 124 average 122.5 and are stored
                        // as 122.
                        measurement.sbp = (int)validList.Select(m => m.sbp).Average();
                    }
                    else
                    {
                        // Zero means no valid reading in the window; the heat maps draw it below
                        // their colour range, in white.
                        measurement.sbp = 0;
                    }

                    validList = measurements.Where(m => m.dbp > 0);
                    if (validList != null && validList.Count() != 0)
                    {
                        measurement.dbp = (int)validList.Select(m => m.dbp).Average();
                    }
                    else
                    {
                        measurement.dbp = 0;
                    }

                    validList = measurements.Where(m => m.pwv > 0);
                    if (validList != null && validList.Count() != 0)
                    {
                        measurement.pwv = (int)validList.Select(m => m.pwv).Average();
                    }
                    else
                    {
                        measurement.pwv = 0;
                    }

                    validList = measurements.Where(m => m.ae > 0);
                    if (validList != null && validList.Count() != 0)
                    {
                        measurement.ae = (int)validList.Select(m => m.ae).Average();
                    }
                    else
                    {
                        measurement.ae = 0;
                    }

                    validList = measurements.Where(m => m.hr > 0);
                    if (validList != null && validList.Count() != 0)
                    {
                        measurement.hr = (int)validList.Select(m => m.hr).Average();
                    }
                    else
                    {
                        measurement.hr = 0;
                    }

                    validList = measurements.Where(m => m.vt > 0);
                    if (validList != null && validList.Count() != 0)
                    {
                        measurement.vt = (int)validList.Select(m => m.vt).Average();
                    }
                    else
                    {
                        measurement.vt = 0;
                    }

                    validList = measurements.Where(m => m.sdnn > 0);
                    if (validList != null && validList.Count() != 0)
                    {
                        measurement.sdnn = (int)validList.Select(m => m.sdnn).Average();
                    }
                    else
                    {
                        measurement.sdnn = 0;
                    }
                }
            }
            return measurement;
        }

        /// <summary>
        /// Runs on every visit, so the title and the line chart reflect whichever user is current
        /// at that time.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (App.bleViewModel.currentUser != null && App.bleViewModel.currentUser.username != null)
            {
                Title = AppResources.Title_HistoryPage + " | " + App.bleViewModel.currentUser.username;
            }
            else
            {
                Title = AppResources.Title_HistoryPage + " | " + AppResources.noUser;
            }

            // displayMeasurements must run first: it refills the series, and loadXAxis then crops
            // them to the new time window.
            displayMeasurements();
            loadXAxis();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Xamarin calls this repeatedly with the same size, so the layout is only redone when
            // width or height really changes.
            if (this.width != width || this.height != height)
            {
                this.width = width;
                this.height = height;

                // A square size counts as portrait.
                if (width > height)
                {
                    applyLandscapeLayout();
                }
                else
                {
                    applyPortraitLayout();
                }
            }
        }

        /// <summary>
        /// Sizes come from App.ScreenHeight and App.ScreenWidth rather than the allocated size;
        /// each model is invalidated afterwards so it redraws at the new view size.
        /// </summary>
        private void applyPortraitLayout()
        {
            slGraphs.Orientation = StackOrientation.Vertical;
            pvSBPtendency.HeightRequest = App.ScreenHeight * 0.15;
            pvDBPtendency.HeightRequest = App.ScreenHeight * 0.15;
            // The extra 20 makes room for the X axis and title that only the PWV strip shows.
            pvPWVtendency.HeightRequest = App.ScreenHeight * 0.15 + 20;
            pvLegend.HeightRequest = App.ScreenHeight * 0.25;
            pvLegend.WidthRequest = App.ScreenWidth * 0.02;
            pmLegend.PlotMargins = new OxyThickness(App.ScreenWidth * 0.4, 0, App.ScreenWidth * 0.4, 0);

            pvBPvalue.HeightRequest = App.ScreenHeight * 0.7;

            pmBPvalue.InvalidatePlot(true);

            pmSBPtendency.InvalidatePlot(true);
            pmDBPtendency.InvalidatePlot(true);
            pmPWVtendency.InvalidatePlot(true);
            pmLegend.InvalidatePlot(true);
        }

        /// <summary>
        /// Uses the allocated width and height stored by OnSizeAllocated: the strips take 70% of
        /// the width beside a legend at 20%, and on iOS all heights are reduced further.
        /// </summary>
        private void applyLandscapeLayout()
        {
            slGraphs.Orientation = StackOrientation.Horizontal;

            pvSBPtendency.HeightRequest = height * 0.29;
            pvSBPtendency.WidthRequest = width * 0.7;

            pvDBPtendency.HeightRequest = height * 0.29;
            pvDBPtendency.WidthRequest = width * 0.7;

            // As in portrait, 20 more than the other strips for the PWV strip's X axis.
            pvPWVtendency.HeightRequest = height * 0.29 + 20;
            pvPWVtendency.WidthRequest = width * 0.7;
            
            pvLegend.HeightRequest = height * 0.5;
            pvLegend.WidthRequest = width * 0.2;
            
            // The left margin of 10% of the width separates the legend bar from the strips; the 20
            // top and bottom keep the first and last labels inside the view.
            pmLegend.PlotMargins = new OxyThickness(
                (width * 0.1), 20, 0, 20
                );

            // The chart fills the page height, except on iOS where the next block lowers it to
            // 80%.
            pvBPvalue.HeightRequest = height;
            if (Device.RuntimePlatform == Device.iOS)
            {
                pvBPvalue.HeightRequest = height * 0.8;

                pvSBPtendency.HeightRequest = height * 0.25;
                pvDBPtendency.HeightRequest = height * 0.25;
                pvPWVtendency.HeightRequest = height * 0.25 + 20;
                pvLegend.HeightRequest = height * 0.35;
            }

            pmBPvalue.InvalidatePlot(true);

            pmSBPtendency.InvalidatePlot(true);
            pmDBPtendency.InvalidatePlot(true);
            pmPWVtendency.InvalidatePlot(true);
            pmLegend.InvalidatePlot(true);
        }

        private void TiSettings_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new SettingsPage());
        }

        /// <summary>
        /// Rebuilds the time axis from Settings.Timeframe: the window ends now and starts one
        /// minute, ten minutes, one hour, one day, seven days or one month earlier, and any other
        /// value falls back to one minute.
        /// </summary>
        private void loadXAxis()
        {
            axis = (EnumAxis)Settings.Timeframe;
            DateTime now = DateTime.Now;

            // Axes[0] is yAxis; any axis at index 1 is the time axis from an earlier call, and
            // removing it keeps the model at exactly two axes.
            if (pmBPvalue.Axes.Count() > 1)
            {
                pmBPvalue.Axes.RemoveAt(1); //only remove if there is one.
            }
            
            xAxis = new DateTimeAxis
            {
                Position = AxisPosition.Bottom,

                IsPanEnabled = false,
                IsZoomEnabled = false,
            };

            DateTime min;
            switch (axis)
            {
                case EnumAxis.Min:
                    min = now.AddMinutes(-1);
                    xAxis.StringFormat = "HH:mm:ss";
                    xAxis.Title = AppResources.xAxis_time;
                    break;
                case EnumAxis.Mins_10:
                    min = now.AddMinutes(-10);
                    xAxis.StringFormat = "HH:mm";
                    xAxis.Title = AppResources.xAxis_time;
                    break;
                case EnumAxis.Hr:
                    min = now.AddHours(-1);
                    xAxis.StringFormat = "HH:mm";
                    xAxis.Title = AppResources.xAxis_time;
                    break;
                case EnumAxis.Day:
                    min = now.AddDays(-1);
                    xAxis.StringFormat = "HH:mm";
                    xAxis.Title = AppResources.xAxis_time;
                    break;
                case EnumAxis.Week:
                    min = now.AddDays(-7);
                    xAxis.StringFormat = "dd/MM";
                    xAxis.Title = AppResources.xAxis_date;
                    break;
                case EnumAxis.Mon:
                    min = now.AddMonths(-1);
                    xAxis.StringFormat = "dd/MM";
                    xAxis.Title = AppResources.xAxis_date;
                    break;
                default:
                    min = now.AddMinutes(-1);
                    xAxis.StringFormat = "HH:mm:ss";
                    xAxis.Title = AppResources.xAxis_time;
                    break;
            }
            // Only Minimum is set here; Maximum is set after the new axis is in the model, because
            // it is reached there through Axes[1].
            xAxis.Minimum = DateTimeAxis.ToDouble(min);

            pmBPvalue.Axes.Add(xAxis);
            // cropDataPoints reads xAxis.Minimum, so it must run after the minimum is set above.
            cropDataPoints();
            pmBPvalue.Axes[1].Maximum = DateTimeAxis.ToDouble(now);

            pmBPvalue.InvalidatePlot(true);
        }

        /// <summary>
        /// Rebuilds both line series from the user's stored measurements; readings where either
        /// pressure is zero are skipped, so both series always get the same timestamps. Without a
        /// user or measurements the series keep their previous points.
        /// </summary>
        private void displayMeasurements()
        {
            if (App.bleViewModel.currentUser != null && App.bleViewModel.currentUser.measurements != null)
            {
                // Clearing first stops points from being added twice on repeated visits.
                lsSBP.Points.Clear();
                lsDBP.Points.Clear();
                List<Measurement> measurements = App.bleViewModel.currentUser.measurements.ToList();
                foreach (Measurement m in measurements)
                {
                    if (m.sbp != 0 && m.dbp != 0)
                    {
                        lsSBP.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(m.datetime), m.sbp));
                        lsDBP.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(m.datetime), m.dbp));
                    }
                }
                pmBPvalue.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Needs xAxis to be set by loadXAxis first.
        /// </summary>
        private void cropDataPoints()
        {
            //Crop the datapoints outside the graph and retain the next outer datapoint for graph plotting.
            DataPoint sbpmin = new DataPoint(xAxis.Minimum, lsSBP.Points.Where(p => p.X < xAxis.Minimum).LastOrDefault().Y);
            // DataPoint is a struct, so when no point lies before the minimum LastOrDefault gives
            // (0, 0), and the zero Y means nothing is reinserted below.
            DataPoint dbpmin = new DataPoint(xAxis.Minimum, lsDBP.Points.Where(p => p.X < xAxis.Minimum).LastOrDefault().Y);
            lsSBP.Points.RemoveAll(p => p.X < xAxis.Minimum);
            lsDBP.Points.RemoveAll(p => p.X < xAxis.Minimum);
            // Example: points at 10:00 (120) and 10:05 (125) with the window starting at 10:02
            // leave only 10:05, with a new point (10:02, 120) inserted in front so the line starts
            // at the left edge.
            if (sbpmin.Y != 0 && dbpmin.Y != 0)
            {
                lsSBP.Points.Insert(0, sbpmin);
                lsDBP.Points.Insert(0, dbpmin);
            }
        }

        /// <summary>
        /// The event may be raised off the UI thread, so every change to the plot is marshalled to
        /// the main thread; any exception inside is caught and dropped, including when Axes[1] does
        /// not exist yet because loadXAxis has not run.
        /// </summary>
        private void HealthParamsUpdated(object sender, HealthParamsUpdatedEventArgs args)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // Same rule as displayMeasurements: a reading is only plotted when both
                    // pressures are non-zero.
                    if (args.healthParams.sbp != 0 && args.healthParams.dbp != 0)
                    {
                        //Plot new BP data 
                        DateTime now = DateTime.Now;
                        lsSBP.Points.Add(new DataPoint(DateTimeAxis.ToDouble(now), args.healthParams.sbp));
                        lsDBP.Points.Add(new DataPoint(DateTimeAxis.ToDouble(now), args.healthParams.dbp));
                        // The crop here uses the minimum from the previous update, because the new
                        // minimum is only set in the switch below.
                        cropDataPoints();
                        pmBPvalue.Axes[1].Maximum = DateTimeAxis.ToDouble(now);
                        pmBPvalue.Axes[1].IsPanEnabled = false;
                        pmBPvalue.Axes[1].IsZoomEnabled = false;
                        // Moves the window forward so it ends at now and keeps the length chosen
                        // in loadXAxis, with the same one-minute fallback for unknown values.
                        switch(axis)
                        {
                            case EnumAxis.Min:
                                pmBPvalue.Axes[1].Minimum = DateTimeAxis.ToDouble(now.AddMinutes(-1));
                                break;
                            case EnumAxis.Mins_10:
                                pmBPvalue.Axes[1].Minimum = DateTimeAxis.ToDouble(now.AddMinutes(-10));
                                break;
                            case EnumAxis.Hr:
                                pmBPvalue.Axes[1].Minimum = DateTimeAxis.ToDouble(now.AddHours(-1));
                                break;
                            case EnumAxis.Day:
                                pmBPvalue.Axes[1].Minimum = DateTimeAxis.ToDouble(now.AddDays(-1));
                                break;
                            case EnumAxis.Week:
                                pmBPvalue.Axes[1].Minimum = DateTimeAxis.ToDouble(now.AddDays(-7));
                                break;
                            case EnumAxis.Mon:
                                pmBPvalue.Axes[1].Minimum = DateTimeAxis.ToDouble(now.AddMonths(-1));
                                break;
                            default:
                                pmBPvalue.Axes[1].Minimum = DateTimeAxis.ToDouble(now.AddMinutes(-1));
                                break;
                        }


                        pmBPvalue.InvalidatePlot(true);
                    }
                }
                catch (Exception) { }
            });
        }
    }
}
