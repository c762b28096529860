using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.PlatformConfiguration.WindowsSpecific;

namespace Nautilus
{
    /// <summary>
    /// Helpers for building layouts in code.
    /// </summary>
    class UIHelper
    {
        // Puts a view on the left and a view on the right of a grid.
        public static Grid putIntoHorizontalGrid(View left, View right, Thickness margin)
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Margin = margin;

            // The two equal star widths give each view half of the row.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50, GridUnitType.Star) });

            grid.Children.Add(left, 0, 0);
            grid.Children.Add(right, 1, 0);

            return grid;
        }

        /// <summary>
        /// Device.StartTimer for a page: the timer runs while the page is on screen, ends once the
        /// page has left it, and starts again when the page appears.
        /// </summary>
        public static void startTimerOnScreen(ContentPage page, TimeSpan interval, Func<bool> callback)
        {
            bool onScreen = true, running = false;
            void start()
            {
                if (running)
                    return;
                running = true;
                Device.StartTimer(interval, () => running = onScreen && callback());
            }
            page.Appearing += (s, e) => { onScreen = true; start(); };
            page.Disappearing += (s, e) => onScreen = false;
            start();
        }
    }
}
