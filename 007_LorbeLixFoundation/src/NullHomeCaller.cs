using System;

namespace LorbeLix.Foundation
{
    /// <summary>
    /// IHomeCaller that reports autosend as undecided and never sends anything. Shared through
    /// Instance because it holds no state.
    /// </summary>
    internal class NullHomeCaller : IHomeCaller
    {
        public static readonly NullHomeCaller Instance = new();

        /// <summary>
        /// Always returns <see langword="null" />
        /// </summary>
        public bool? IsAutosendEnabled => null;

        /// <summary>
        /// Does nothing.
        /// </summary>
        public void SetIsAutosendEnabled(bool isEnabled)
        {
        }

        /// <summary>
        /// Does not do anything and returns <see langword="false" />.
        /// </summary>
        public bool SendError(Exception exception)
        {
            // False tells the caller nothing was sent.
            return false;
        }

        /// <summary>
        /// Does not do anything.
        /// </summary>
        public void TrySendWarning(Exception exception)
        {
        }

        /// <summary>
        /// Does not do anything.
        /// </summary>
        public void TrySendNotification(string notification)
        {
        }
    }
}
