/*
 * ILogListener that does nothing, shared as one instance. Event subscriptions are ignored, so no
 * handler is stored or ever called, and Dispose has nothing to release.
 */
using System;

namespace LorbeLix.Foundation
{
    internal class NullLogListener : ILogListener
    {
        public static readonly NullLogListener Instance = new();

        public event EventHandler<LogEventArgs> LogEventReported
        {
            add
            {
            }
            remove
            {
            }
        }

        public void Dispose()
        {
        }
    }
}
