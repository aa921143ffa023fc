/*
 * Routes calls through a wrapper. The Action overload adapts to Func<int>, returning 0.
 */
using System;

namespace LorbeLix.Instruments.Decorators;

public interface IWrapInvokeDecorator<out TDecorated>
{
    TDecorated Decorated { get; }
    T Invoke<T>(Func<T> func);
    void Invoke(Action action) => Invoke(() => { action(); return 0; });
}
