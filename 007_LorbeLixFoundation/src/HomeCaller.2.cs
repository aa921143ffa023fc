/*
 * Routes errors, warnings and notifications to SentryBridge under an autosend setting that has
 * three states and starts as null. SendError ignores the setting. Warnings raised while the
 * setting is null wait in a queue. The first SetIsAutosendEnabled call either sends them all or
 * discards them, and later calls only change the flag. Notifications go out only while the setting
 * is true.
 */
using System;
using System.Collections.Generic;

namespace LorbeLix.Foundation
{
    public class HomeCaller : IHomeCaller
    {
        private readonly Queue<Exception> _deferredWarnings = [];

        public bool? IsAutosendEnabled { get; private set; }

        public HomeCaller()
        {
            SentryBridge.Init();
        }

        public bool SendError(Exception exception)
        {
            return SentryBridge.SendError(exception);
        }

        public void SetIsAutosendEnabled(bool isEnabled)
        {
            void SendWarning(Exception exception) => SentryBridge.SendWarning(exception);

            void SendAllDeferredWarnings()
            {
                while (_deferredWarnings.Count != 0)
                {
                    SendWarning(_deferredWarnings.Dequeue());
                }
            }

            // Only the first decision touches the queue. After that, TrySendWarning never
            // enqueues, so nothing is left to flush.
            if (IsAutosendEnabled == null)
            {
                if (isEnabled)
                {
                    SendAllDeferredWarnings();
                }
                else
                {
                    _deferredWarnings.Clear();
                }
            }
            IsAutosendEnabled = isEnabled;
        }

        public void TrySendWarning(Exception exception)
        {
            if (IsAutosendEnabled == null)
            {
                _deferredWarnings.Enqueue(exception);
                return;
            }

            if (!(bool)IsAutosendEnabled)
            {
                return;
            }

            SentryBridge.SendWarning(exception);
        }

        public void TrySendNotification(string notification)
        {
            // Unlike warnings, notifications raised while the setting is null are dropped, not
            // deferred.
            if (IsAutosendEnabled == true)
            {
                SentryBridge.SendNotification(notification);
            }
        }
    }
}
