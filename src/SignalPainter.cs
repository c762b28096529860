/*
 * Draws two scrolling strip charts, ECG and pulse, onto SkiaSharp surfaces in small increments.
 * Each paint handler drains its shared sample buffer under a lock and converts each sample with
 * NautilusCalc. It scales the sample to the canvas and draws one segment per sample, moving the
 * pen 1 pixel each time, and never redraws earlier trace. last_point_ecg and last_point_pulse
 * carry the pen between calls. An X of 0 triggers a full clear with axes, the right edge wraps the
 * pen left, and resetSignals forces the full clear on the next paint.
 */
using System;
using System.Linq;
using OxyPlot;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.WindowsSpecific;
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace Nautilus
{
    class SignalPainter
    {
        /* SkiaCharts */
        SKPaint paint_ecg, paint_pulse, paint_background;
        DiagramProperties dp_ecg, dp_pulse;
        const int PADDING = 40;
        const int BLANK_SPACE = 15;
        const int TRANSLATION_STEPSIZE = 1;
        const float TEXTSIZE = 30;
        const int STROKEWIDTH = 2;
        const float X_MIN = 0f;
        const float X_MAX = 10f;
        const float Y_MIN_ECG = 1.5f;
        const float Y_MAX_ECG = 5f;
        const float Y_MIN_PULSE = 4500;
        const float Y_MAX_PULSE = 7500;
        /// <summary>
        /// PULSE_RANGE is 3000. It and ECG_RANGE set the vertical scale in convertToDrawableValue,
        /// while the Y limits only go into DiagramProperties.
        /// </summary>
        const float PULSE_RANGE = (Y_MAX_PULSE - Y_MIN_PULSE);
        const float ECG_RANGE = 1.5f;
        const float ECG_OFFSET = -0.15f;

        public SignalPainter()
        {

            paint_ecg = new SKPaint
            {
                TextSize = TEXTSIZE,
                IsAntialias = true,
                Color = SKColors.Red,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = STROKEWIDTH
            };

            paint_pulse = new SKPaint
            {
                TextSize = TEXTSIZE,
                IsAntialias = true,
                Color = SKColors.Blue,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = STROKEWIDTH
            };

            paint_background = new SKPaint
            {
                Color = SKColors.White,
                StrokeWidth = 1
            };

            dp_ecg = new DiagramProperties(X_MIN, X_MAX, Y_MIN_ECG, Y_MAX_ECG, AppResources.ecg);       
            dp_pulse = new DiagramProperties(X_MIN, X_MAX, Y_MIN_PULSE, Y_MAX_PULSE, AppResources.pulse);
        }

        /// <summary>
        /// Pen positions kept across paint calls; X = 0 means the chart has not been set up since
        /// construction or resetSignals.
        /// </summary>
        private SKPoint last_point_ecg = new SKPoint(0, 0);
        private SKPoint last_point_pulse = new SKPoint(0, 0);

        public void OnPainting_ECG_Piecewise(object sender, SKPaintSurfaceEventArgs e)
        {
            SKCanvas canvas = e.Surface.Canvas;
            float height = e.Info.Height;
            float width = e.Info.Width;
            float value = 0;

            if (last_point_ecg.X == 0)
            {
                initECG(e);
            }

            // Wraps to x = StrokeWidth (2), not 0, so the axes are not redrawn. Y is kept, so the
            // first new segment starts from the last value, and the rect blanks x 2 to 17.
            if (last_point_ecg.X >= width)
            {
                last_point_ecg.X = paint_ecg.StrokeWidth;
                SKRect rect = new SKRect(paint_ecg.StrokeWidth, PADDING - paint_ecg.StrokeWidth, last_point_ecg.X + BLANK_SPACE, height - PADDING - paint_ecg.StrokeWidth);
                canvas.DrawRect(rect, paint_background);
            }

            // The buffer is read and cleared under the lock the radio's thread appends under, so
            // no sample comes in between.
            lock (App.bleViewModel.nautilusCom.ecg)
            {
                for (int i = 0; i < App.bleViewModel.nautilusCom.ecg.Count(); i++)
                {
                    
                    float conv = NautilusCalc.convertAS7024ECG(App.bleViewModel.nautilusCom.ecg[i]);
                    conv = conv + ECG_OFFSET;
                    value = convertToDrawableValue(conv, ECG_RANGE, height);
            
                    // Blanks a strip from 1 to 15 pixels ahead of the pen, so old trace vanishes
                    // just before it is overwritten and a gap shows between new and old trace.
                    SKRect rect = new SKRect(last_point_ecg.X + TRANSLATION_STEPSIZE, PADDING - paint_ecg.StrokeWidth, last_point_ecg.X + BLANK_SPACE, height - PADDING - paint_ecg.StrokeWidth);
                    canvas.DrawRect(rect, paint_background);
                    canvas.DrawLine(last_point_ecg.X, last_point_ecg.Y, last_point_ecg.X + TRANSLATION_STEPSIZE, height / 2 - value, paint_ecg);
                    last_point_ecg.X += TRANSLATION_STEPSIZE;
                    // Canvas Y grows downwards, so subtracting the scaled value from the middle
                    // puts positive values above centre.
                    last_point_ecg.Y = height / 2 - value;
                }
                // Clearing inside the lock means each sample is drawn once; samples arriving later
                // belong to the next paint.
                App.bleViewModel.nautilusCom.ecg.Clear();
            }
        }

        public void OnPainting_Pulse_Piecewise(object sender, SKPaintSurfaceEventArgs e)
        {
            SKCanvas canvas = e.Surface.Canvas;
            float height = e.Info.Height;
            float width = e.Info.Width;
            float value = 0;

            if (last_point_pulse.X == 0)
            {
                initPulse(e);
            }

            if (last_point_pulse.X >= width)
            {
                last_point_pulse.X = paint_pulse.StrokeWidth;
                SKRect rect = new SKRect(paint_pulse.StrokeWidth, PADDING - paint_pulse.StrokeWidth, last_point_pulse.X + BLANK_SPACE, height - PADDING - paint_pulse.StrokeWidth);
                canvas.DrawRect(rect, paint_background);
            }

            // Same flow as the ECG handler, except the raw value only loses its offset and is
            // scaled by PULSE_RANGE.
            lock (App.bleViewModel.nautilusCom.pulse)
            {
                for (int i = 0; i < App.bleViewModel.nautilusCom.pulse.Count(); i++)
                {
                    float conv = NautilusCalc.convertAS7024Pulse(App.bleViewModel.nautilusCom.pulse[i]);
                   
                    value = convertToDrawableValue(conv, PULSE_RANGE, height);
                    
                    SKRect rect = new SKRect(last_point_pulse.X + TRANSLATION_STEPSIZE, PADDING - paint_pulse.StrokeWidth, last_point_pulse.X + BLANK_SPACE, height - PADDING - paint_pulse.StrokeWidth);
                    canvas.DrawRect(rect, paint_background);
                    canvas.DrawLine(last_point_pulse.X, last_point_pulse.Y, last_point_pulse.X + TRANSLATION_STEPSIZE, height / 2 - value, paint_pulse);
                    last_point_pulse.X += TRANSLATION_STEPSIZE;
                    last_point_pulse.Y = height / 2 - value;
                }
                App.bleViewModel.nautilusCom.pulse.Clear();
            }
        }

        private void initECG(SKPaintSurfaceEventArgs e)
        {
            SKCanvas canvas = e.Surface.Canvas;
            canvas.Clear(paint_background.Color);
            // The pen starts at the vertical middle, the zero line of the scaled signal.
            last_point_ecg = new SKPoint(0, e.Info.Height / 2);
            drawAxes(canvas, paint_ecg, e, dp_ecg);
        }

        private void initPulse(SKPaintSurfaceEventArgs e)
        {
            SKCanvas canvas = e.Surface.Canvas;
            canvas.Clear(paint_background.Color);
            last_point_pulse = new SKPoint(0, e.Info.Height / 2);
            drawAxes(canvas, paint_pulse, e, dp_pulse);
        }

        private void drawAxes(SKCanvas canvas, SKPaint paint, SKPaintSurfaceEventArgs e, DiagramProperties dp)
        {
            // The title uses the signal's stroke paint, with its baseline one text size below the
            // top. The y axis runs down the left edge and the x axis along height - PADDING.
            canvas.DrawText(dp.title, PADDING, paint.TextSize, paint);
            canvas.DrawLine(new SKPoint(0,PADDING),new SKPoint(0, e.Info.Height - PADDING), paint);
            canvas.DrawLine(new SKPoint(0, e.Info.Height - PADDING), new SKPoint(e.Info.Width, e.Info.Height - PADDING), paint);
        }

        private float convertToDrawableValue(float val, float range, float canvas_height)
        {
            // Scales by height / range and clamps to half the height minus PADDING. With height
            // 400, ECG_RANGE 1.5 and val 0.85 the raw result is 226.7, which is clamped to 160 and
            // puts the point at y = 200 - 160 = 40, the top padding line. With PULSE_RANGE 3000
            // and val 500 the result is 66.7.
            float half_height = canvas_height / 2 - PADDING;

            float result = ((canvas_height / range) * val);

            if (Math.Abs(result) > half_height)
            {
                return Math.Sign(result) * half_height;
            }
            else
            {
                return result;
            }
        }

        public void resetSignals()
        {
            // X = 0 makes each handler clear its canvas and redraw axes on its next call; emptying
            // the buffers drops samples that arrived before the reset.
            last_point_ecg.X = 0;
            last_point_pulse.X = 0;
            lock (App.bleViewModel.nautilusCom.ecg)
                App.bleViewModel.nautilusCom.ecg.Clear();
            lock (App.bleViewModel.nautilusCom.pulse)
                App.bleViewModel.nautilusCom.pulse.Clear();
        }
    }
}
