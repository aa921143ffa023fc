/*
 * Drives a dialog that checks whether a manually entered network endpoint reaches a device with
 * one specific serial number, and lets the user add that server only after such a check has
 * passed. The embedded editor supplies address and port. Any editor change clears the tested flag
 * and cancels a running test. The test command stores the device result, from which the model, the
 * serial text and a validation rule are derived. The error text merges this object's validation
 * messages with the editor's, and the Use command is enabled only while this object validates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using Splat;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Main.LandingPage.NetworkBrowser;

namespace LorbeLix.Main.LandingPage;

public class FixTaggerViewModel : ReactiveValidationObject
{
    /// <summary>
    /// Serial a tested device must report for the validation rule to pass.
    /// </summary>
    private readonly string _targetSerial;
    private readonly INetworkDeviceFlavorFactory _deviceFlavorFactory;

    private readonly ObservableAsPropertyHelper<Model?> _model;
    public Model? Model => _model.Value;

    private readonly ObservableAsPropertyHelper<string> _serialNumber;
    public string SerialNumber => _serialNumber.Value;

    private readonly ObservableAsPropertyHelper<string?> _errorMessage;
    public string ErrorMessage => _errorMessage.Value;

    private INetworkDeviceFlavorResult? _testResult;
    public INetworkDeviceFlavorResult? TestResult
    {
        get => _testResult;
        private set => this.RaiseAndSetIfChanged(ref _testResult, value);
    }

    private bool _isTested;
    public bool IsTested
    {
        get => _isTested;
        private set => this.RaiseAndSetIfChanged(ref _isTested, value);
    }

    public ManualServerEditorViewModel Editor { get; }
    public ReactiveCommand<Unit, Unit> Test { get; }
    public ReactiveCommand<Unit, Unit> Use { get; }

    /// <param name="settings">The application settings.</param>
    /// <param name="deviceFlavorFactory">The factory to test the network connection.</param>
    /// <param name="targetSerial">The target serial number that the network device has to have.</param>
    public FixTaggerViewModel(
        ApplicationSettings settings,
        INetworkDeviceFlavorFactory deviceFlavorFactory,
        string targetSerial)
    {
        _targetSerial = targetSerial;
        _deviceFlavorFactory = deviceFlavorFactory;

        // Every subscription, helper and command below is added to _cleanup, so Dispose tears them
        // all down together.
        Editor = new ManualServerEditorViewModel(settings).DisposeWith(_cleanup);

        // Any edit invalidates an earlier test, which makes the rule ask for a new test.
        Editor
            .Changed
            .Subscribe(_ => IsTested = false)
            .DisposeWith(_cleanup);

        // Runs only while the editor is valid. If the view model is disposed or the editor
        // changes, TakeUntil ends the subscription, and FromAsync then cancels the token passed to
        // TestNetworkConnectionAsync.
        Test = ReactiveCommand
            .CreateFromObservable(() => Observable
                .FromAsync(TestNetworkConnectionAsync)
                .TakeUntil(_onCleanup)
                .TakeUntil(Editor.Changed), Editor.IsValid())
            .DisposeWith(_cleanup);

        // Enabled only when this object's validation passes, so the server is added only after a
        // matching test.
        Use = ReactiveCommand
            .CreateFromObservable(() => Editor.AddServer.Execute(), this.IsValid())
            .DisposeWith(_cleanup);

        _model = this
            .WhenAnyValue(x => x.TestResult)
            .Select(result => result switch
            {
                INetworkDeviceFlavor flavor => flavor.Model,
                null => default(Model?),
                _ => default(Model)
            })
            .ToProperty(this, x => x.Model)
            .DisposeWith(_cleanup);

        // Before any test, and during one after TestResult has been reset to null, this shows
        // "Wait...".
        _serialNumber = this
            .WhenAnyValue(x => x.TestResult)
            .Select(f => f switch
            {
                INetworkDeviceFlavor flavor => flavor.SerialNumber,
                FailedNetworkDeviceFlavor => "Error",
                _ => "Wait..."
            })
            .ToProperty(this, x => x.SerialNumber)
            .DisposeWith(_cleanup);

        // Valid only when a test was run and its result is a device whose serial equals
        // _targetSerial. The message cases are checked in order, so an untested state wins over a
        // stale failure.
        this
            .ValidationRule(this
                    .WhenAnyValue(
                        x => x.IsTested,
                        x => x.TestResult,
                        (tested, result) => (tested, result))
                    .ObserveOn(RxSchedulers.MainThreadScheduler),
                x => x is {tested: true, result: INetworkDeviceFlavor flavor} && flavor.SerialNumber == _targetSerial,
                x => x switch
                {
                    {tested: false} => "Please test the connection.",
                    {result: FailedNetworkDeviceFlavor} => "The specified device is unreachable.",
                    {result: null} => "Please wait until the test is completed.",
                    _ => "The specified device has a wrong serial number."
                })
            .DisposeWith(_cleanup);

        // Null when neither validation context has text; otherwise all messages, one per line,
        // with this object's messages before the editor's.
        _errorMessage = this
            .WhenAnyValue(
                x => x.ValidationContext.Text,
                x => x.Editor.ValidationContext.Text,
                (a, b) => new List<string>((a ?? Enumerable.Empty<string>()).Concat(b ?? Enumerable.Empty<string>())))
            .Select(errors => errors.Count == 0 ? null : string.Join(Environment.NewLine, errors))
            .ToProperty(this, x => x.ErrorMessage)
            .DisposeWith(_cleanup);
    }

    /// <summary>
    /// Field initializers run before the constructor body, so this exists when the constructor
    /// calls DisposeWith, even though it is declared below.
    /// </summary>
    private readonly CompositeDisposable _cleanup = [];

    // subject used to dispose the test-request
    private readonly Subject<Unit> _onCleanup = new();

    private async Task TestNetworkConnectionAsync(CancellationToken cancellationToken)
    {
        // Marked tested at the start, so a test that is cancelled or still running leaves the rule
        // on the null-result message.
        IsTested = true;

        var endpoint = $"{this.Editor.Address}:{this.Editor.Port}";

        // Clearing first shows the waiting state while the factory runs.
        this.TestResult = null;
        this.TestResult = await _deviceFlavorFactory.CreateNetworkDeviceFlavor(endpoint, cancellationToken);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // stop current test by signaling it for cleanup
            // comp: we cannot put the disposal within the observable
            _onCleanup.OnNext(Unit.Default);
            _onCleanup.Dispose();
            // Done after signalling, so the running test is told to stop before its command and
            // subscriptions are disposed.
            _cleanup.Dispose();
        }
        base.Dispose(disposing);
    }
}
