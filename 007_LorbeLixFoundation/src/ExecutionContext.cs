/*
 * A lock-guarded holder for at most one value at a time: Set stores a value and returns a
 * disposable that clears it, and TryGetValue reads the value and its flag under a read lock.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;

namespace LorbeLix.Foundation;

public class ExecutionContext<T>
{
	private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
	private bool _hasValue;
	private T? _value;

	public IDisposable Set(T value)
	{
		try
		{
			_lock.EnterWriteLock();

			// A second Set before disposal keeps the first value, logs an unexpected state and
			// returns a no-op disposable.
			if (_hasValue)
			{
				Checker.ShouldNotBeHere("A telemetry context value was still \"{PreviousValue}\", but we tried to set \"{NewValue}\".", new object[] { _value!, value! });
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

	private void ClearValue()
	{
		_lock.EnterWriteLock();
		_hasValue = false;
		_value = default;
		_lock.ExitWriteLock();
	}

	public bool TryGetValue([NotNullWhen(true)] out T value)
	{
		_lock.EnterReadLock();
		value = _value!;
		var hasValue = _hasValue;
		_lock.ExitReadLock();
		return hasValue;
	}
}
