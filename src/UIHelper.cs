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
    }
}
