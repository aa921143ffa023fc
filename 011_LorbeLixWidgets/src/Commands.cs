/*
 * Creates ReactiveUI commands whose can-execute observable emits only false, so they stay
 * disabled; the generic one would return default(TOut).
 */
using ReactiveUI;
using System.Reactive.Linq;
using System.Reactive;

namespace LorbeLix.Widgets;

public static class Commands
{
    public static ReactiveCommand<Unit, Unit> DisabledCommand() => ReactiveCommand.Create(() => { }, Observable.Return(false));

    public static ReactiveCommand<TIn, TOut> DisabledCommand<TIn, TOut>() => ReactiveCommand.Create<TIn, TOut>(_ => default(TOut)!, Observable.Return(false));
}
