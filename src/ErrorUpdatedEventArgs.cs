using System;

namespace Nautilus
{
    /// <summary>Eventhandler-Arguments for error updated.</summary>
    public class ErrorUpdatedEventArgs : EventArgs
    {
        /// <summary>error parameter struct</summary>
        public NautilusComError_t error;
    }
}
