using System;

namespace Nautilus
{
    /// <summary>Eventhandler-Arguments for health parameters updated.</summary>
    public class HealthParamsUpdatedEventArgs : EventArgs
    {
        /// <summary>health parameters</summary>
        public HealthParams_t healthParams;
    }
}
