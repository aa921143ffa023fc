/*
 * Turns single WPF events of a button, a text box and two views into observables. Each
 * subscription attaches its own handler to the control's event, and disposing the subscription
 * detaches that same handler, so a control holds a handler only while someone listens. Each
 * wrapper holds only the control it was built with; NullEvents holds nothing.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorbeLix.Device;
using LorbeLix.MeasurementViews;
using Button = System.Windows.Controls.Button;

namespace ReactiveMarbles.ObservableEvents;

/// <summary>
/// The wrappers that ObservableGeneratorExtensions hands out, with the events the views call.
/// </summary>
internal sealed class NullEvents;

internal class RxButtonEvents
{
    private readonly Button _data;
    public RxButtonEvents(Button data) => _data = data;
    /// <summary>
    /// Each read of Click returns a new observable. The local function closes over obs, and += and
    /// -= both build delegates from the same closure and method, so the removal matches the handler
    /// this subscription added.
    /// </summary>
    public IObservable<RoutedEventArgs> Click => Observable.Create<RoutedEventArgs>(obs =>
    {
        _data.Click += Click;
        return Disposable.Create(() => _data.Click -= Click);
        // A local function can be used before its declaration, so the two lines above already see
        // it.
        void Click(object sender, RoutedEventArgs e) => obs.OnNext(e);
    });
}

internal class RxTextBoxEvents
{
    private readonly TextBox _data;
    public RxTextBoxEvents(TextBox data) => _data = data;
    public IObservable<RoutedEventArgs> LostFocus => Observable.Create<RoutedEventArgs>(obs =>
    {
        _data.LostFocus += LostFocus;
        return Disposable.Create(() => _data.LostFocus -= LostFocus);
        void LostFocus(object sender, RoutedEventArgs e) => obs.OnNext(e);
    });
}

internal class RxTTSyncDetailsUserControlEvents
{
    private readonly TTSyncDetailsUserControl _data;
    public RxTTSyncDetailsUserControlEvents(TTSyncDetailsUserControl data) => _data = data;
    public IObservable<MouseWheelEventArgs> MouseWheel => Observable.Create<MouseWheelEventArgs>(obs =>
    {
        _data.MouseWheel += MouseWheel;
        return Disposable.Create(() => _data.MouseWheel -= MouseWheel);
        void MouseWheel(object sender, MouseWheelEventArgs e) => obs.OnNext(e);
    });
}

internal class RxMeasurementCategoryViewEvents
{
    private readonly MeasurementCategoryView _data;
    public RxMeasurementCategoryViewEvents(MeasurementCategoryView data) => _data = data;
    public IObservable<KeyEventArgs> KeyUp => Observable.Create<KeyEventArgs>(obs =>
    {
        _data.KeyUp += KeyUp;
        return Disposable.Create(() => _data.KeyUp -= KeyUp);
        void KeyUp(object sender, KeyEventArgs e) => obs.OnNext(e);
    });
}
