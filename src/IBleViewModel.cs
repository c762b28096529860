namespace Nautilus
{
    /// <summary>
    /// The part of the BLE view model that pages need to follow the module's data.
    /// </summary>
    public interface IBleViewModel
    {
        NautilusCom_i nautilusCom { get; }
    }
}
