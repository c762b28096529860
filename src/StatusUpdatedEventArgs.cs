using System;

namespace Nautilus
{
    /// <summary>Eventhandler-Arguments for status updated.</summary>
    public class StatusUpdatedEventArgs : EventArgs
    {
        /// <summary>status parameters of Nautilus BPM module</summary>
        public Status_t status;
    }
}
