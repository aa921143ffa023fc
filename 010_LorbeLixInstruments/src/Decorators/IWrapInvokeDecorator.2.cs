namespace LorbeLix.Instruments.Decorators;

/// <summary>Wrapper around an action that enabled hooking into the action: Invoke</summary>
public interface IWrapInvokeDecorator<out TDecorated>
{
    TDecorated Decorated { get; }

    T Invoke<T>(Func<T> func);

    /// <summary>
    /// Lets void calls reuse the generic path; the dummy 0 is discarded.
    /// </summary>
    void Invoke(Action action)
        => Invoke(() => { action(); return 0; });
}
