/*
 * Stand-in (stubs/ReactiveUI.Wpf): the schedulers that newer ReactiveUI names RxSchedulers, handed on
 * to RxApp's schedulers of ReactiveUI 20.1.1.
 */
using System.Reactive.Concurrency;

namespace ReactiveUI;

public static class RxSchedulers
{
    public static IScheduler MainThreadScheduler => RxApp.MainThreadScheduler;

    public static IScheduler TaskpoolScheduler => RxApp.TaskpoolScheduler;
}
