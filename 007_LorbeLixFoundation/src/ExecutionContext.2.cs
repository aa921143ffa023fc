using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using System.Threading;

namespace LorbeLix.Foundation
{
    /// <summary>
    /// Used to relay telemetry information to the log similar to an ambient context.
    /// Note that there is quite an architectural debt regarding this as it is about a particular process/activity rather than a thread.
    /// </summary>
    public class ExecutionContext<T>
    {
        /// <summary>
        /// Only one value is held at a time. Setting again before the handle is disposed gets
        /// reported, and the call returns a no-op handle, so the earlier value stays.
        /// </summary>
        public IDisposable Set(T value)
        {
            try
            {
                _lock.EnterWriteLock();
                if (_hasValue)
                {
                    Checker.ShouldNotBeHere($"A telemetry context value was still \"{_value}\", but we tried to set \"{value}\".");
                    return Disposable.Empty;
                }
                _value = value;
                _hasValue = true;
                return Disposable.Create(ClearValue);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Value and flag are read under one lock so they match. When false is returned, value is
        /// default.
        /// </summary>
        public bool TryGetValue([NotNullWhen(true)] out T? value)
        {
            _lock.EnterReadLock();
            value = _value;
            bool isSet = _hasValue;
            _lock.ExitReadLock();
            return isSet;
        }

        /// <summary>
        /// Runs when the handle from Set is disposed and clears whatever value is current.
        /// </summary>
        private void ClearValue()
        {
            _lock.EnterWriteLock();
            _hasValue = false;
            _value = default;
            _lock.ExitWriteLock();
        }

        private readonly ReaderWriterLockSlim _lock = new();
        private bool _hasValue;
        private T? _value;
    }
}
