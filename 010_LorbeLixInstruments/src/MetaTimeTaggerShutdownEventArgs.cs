using System;

namespace LorbeLix.Instruments
{
    /// <summary>
    /// Provides the event args for a meta time tagger shut down event.
    /// </summary>
    public class MetaTimeTaggerShutdownEventArgs : EventArgs
    {
        /// <summary>
        /// Set only in the constructor, so Reason stays fixed for every handler.
        /// </summary>
        private string reason;

        /// <summary>
        /// The reason is stored as given; null or empty is not rejected, so handlers reading Reason
        /// should allow for either.
        /// </summary>
        public MetaTimeTaggerShutdownEventArgs(string reason)
        {
            this.reason = reason;
        }

        /// <summary>
        /// Gets the reason for the shutdown.
        /// </summary>
        public string Reason => reason;
    }
}
