using Xamarin.Forms;

namespace Nautilus
{
    /// <summary>
    /// Picker of its own type, so platform renderers can style it.
    /// </summary>
    public class CustomPicker : Picker
    {
    }

    /// <summary>
    /// Slider of its own type, so platform renderers can style it.
    /// </summary>
    public class CustomSlider : Slider
    {
    }
}
