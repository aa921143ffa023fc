/*
 * Decides whether edits to a measurement configuration need a new acquisition or only a redraw.
 * DirtTracker.Subscribe uses reflection to find the configuration's properties tagged with
 * DisplayNameAttribute or PresentationParameterAttribute. It then listens to the configuration's
 * PropertyChanged and AcquisitionAffected events, to each numeric parameter object's own
 * PropertyChanged, and to DynamicData streams over channels and channel groups. Presentation
 * parameters, group names and HidePeakAtT0 set IsPresentationAffected; every other tracked change
 * sets IsAcquisitionAffected. This class only ever sets the flags to true. Unsubscribe detaches
 * everything so Subscribe can be called again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using LorbeLix.Foundation;
using static LorbeLix.Foundation.AttributeExtensions;

namespace LorbeLix.Measurements.Base;

public record struct PulsePerSecondMonitorDataSnapshot(long[] Indices, string[] UtcDates, bool[] Status,
                                                       double[] ReferenceOffsets, double[][] SignalOffsets);

public class DirtTracker : NotifierPropertyChanged
{
    public bool IsAcquisitionAffected
    {
        get;
        set => NotifyPropertyChanged(ref field, value);
    }

    public bool IsPresentationAffected
    {
        get;
        set => NotifyPropertyChanged(ref field, value);
    }

    public void Subscribe(ConfigurationBase configuration)
    {
        // Subscribe expects an unused tracker, so call Unsubscribe before switching to another
        // configuration.
        Checker.ShouldBe(_configuration == null, "_configuration == null");
        Checker.ShouldBe(_disposables.Count == 0, "_disposables.Count == 0");
        Checker.ShouldBe(_regularParameters.Count == 0, "_regularParameters.Count == 0");
        Checker.ShouldBe(_numericParameters.Count == 0, "_numericParameters.Count == 0");
        Checker.ShouldBe(_presentationParameters.Count == 0, "_presentationParameters.Count == 0");

        _configuration = configuration;

        var properties = configuration.GetType().GetProperties();
        foreach (var property in properties)
        {
            // Untagged properties are ignored, and Name is always skipped even when it is tagged.
            if ((!property.IsDefined<DisplayNameAttribute>() && !property.IsDefined<PresentationParameterAttribute>()) ||
                property.Name == nameof(MeasurementConfigurationBase.Name))
                continue;

            // Names are compared because every closed NumericParameter<T> shares the generic
            // definition's Name, whatever T is. Changes to its inner Value are followed through
            // the parameter object's own event.
            if (property.PropertyType.Name == typeof(NumericParameter<>).Name)
            {
                _numericParameters[property.Name] = property;
                SubscribeNumericParameter(property.Name);
            }
            else
            {
                _regularParameters[property.Name] = property;
            }

            // A presentation parameter also sits in one of the two dictionaries; this set only
            // decides which flag a change raises.
            if (property.IsDefined<PresentationParameterAttribute>())
                _presentationParameters.Add(property.Name);
        }

        // A property change on any channel, or any channel being added or removed, counts as an
        // acquisition change.
        _disposables.Add(_configuration.AllChannels.Connect().WhenAnyPropertyChanged().Subscribe(_ => { IsAcquisitionAffected = true; }));

        _disposables.Add(_configuration.AllChannels.Connect().CountChanged().Subscribe(_ => { IsAcquisitionAffected = true; }));

        // This stream re-evaluates when a channel's Channel is replaced and keeps only processors,
        // mapped to their own DirtTracker. It re-filters when a tracker's IsAcquisitionAffected
        // changes, so a processor tracker becoming affected marks this tracker affected too.
        _disposables.Add(_configuration.AllChannels.Connect()
                                       .AutoRefresh(ch => ch.Channel)
                                       .Filter(ch => ch.Channel is IProcessor)
                                       .Transform(ch => ((IProcessor)ch.Channel).DirtTracker, true)
                                       .AutoRefresh(tracker => tracker.IsAcquisitionAffected)
                                       .Filter(tracker => tracker.IsAcquisitionAffected)
                                       .OnItemAdded(_ => { IsAcquisitionAffected = true; })
                                       .Subscribe());

        // Group display settings only need a redraw.
        _disposables.Add(_configuration.ChannelGroups.Connect()
                                       .WhenPropertyChanged(group => group.HidePeakAtT0)
                                       .Subscribe(_ => { IsPresentationAffected = true; }));

        _disposables.Add(_configuration.ChannelGroups.Connect()
                                       .WhenPropertyChanged(group => group.Name)
                                       .Subscribe(_ => { IsPresentationAffected = true; }));

        _configuration.PropertyChanged     += ParameterChanged;
        _configuration.AcquisitionAffected += AcquisitionAffected;
    }

    public void Unsubscribe()
    {
        if (_configuration is null)
            return;

        // Must run before _numericParameters is cleared, because it walks the tracked parameter
        // names.
        foreach (var parameterName in _numericParameters.Keys)
            UnsubscribeNumericParameter(parameterName);

        _configuration.PropertyChanged     -= ParameterChanged;
        _configuration.AcquisitionAffected -= AcquisitionAffected;

        _regularParameters.Clear();
        _numericParameters.Clear();
        _presentationParameters.Clear();

        foreach (var disposable in _disposables)
            disposable.Dispose();
        _disposables.Clear();

        _configuration = null;
    }

    private void SubscribeNumericParameter(string name)
    {
        // The parameter object is read from the configuration through reflection. A null value is
        // not hooked, but the property stays tracked in _numericParameters.
        var parameter = (INotifyPropertyChanged?)_numericParameters[name].GetValue(_configuration);
        if (parameter != null)
        {
            parameter.PropertyChanged += NumericParameterChanged;
            _subscribedNumericParameters[name] = parameter;
        }
    }

    private void UnsubscribeNumericParameter(string name)
    {
        if (_subscribedNumericParameters.Remove(name, out var parameter))
            parameter.PropertyChanged -= NumericParameterChanged;
    }

    private void ParameterChanged(object? _, PropertyChangedEventArgs e)
    {
        if (_regularParameters.ContainsKey(e.PropertyName!))
        {
            if (_presentationParameters.Contains(e.PropertyName!))
                IsPresentationAffected = true;
            else
                IsAcquisitionAffected  = true;
        }

        if (_numericParameters.ContainsKey(e.PropertyName!))
        {
            // Setting the configuration property may have replaced the parameter object, so the
            // handler is moved from the old object to the current one.
            UnsubscribeNumericParameter(e.PropertyName!);
            SubscribeNumericParameter(e.PropertyName!);

            if (_presentationParameters.Contains(e.PropertyName!))
                IsPresentationAffected = true;
            else
                IsAcquisitionAffected  = true;
        }
    }

    private void AcquisitionAffected(object? _, EventArgs e)
    {
        IsAcquisitionAffected = true;
    }

    /// <summary>
    /// The event names the inner Value property, not the configuration property, so the
    /// configuration property is found from the sending parameter object for the presentation
    /// lookup below.
    /// </summary>
    private void NumericParameterChanged(object? _, PropertyChangedEventArgs e)
    {
        // The handler expects only Value changes from parameter objects.
        Checker.ShouldBe(e.PropertyName == nameof(NumericParameter<int>.Value));
        // The sender is matched by reference. If no tracked property holds it, the change counts
        // as acquisition-affecting.
        var name = _subscribedNumericParameters.FirstOrDefault(p => ReferenceEquals(p.Value, _)).Key;
        if (name != null && _presentationParameters.Contains(name))
            IsPresentationAffected = true;
        else
            IsAcquisitionAffected  = true;
    }

    private readonly List<IDisposable>             _disposables             = [];
    /// <summary>
    /// Tracked non-numeric properties, keyed by property name.
    /// </summary>
    private readonly Dictionary<string, PropertyInfo> _regularParameters   = [];
    private readonly Dictionary<string, PropertyInfo> _numericParameters   = [];
    private readonly HashSet<string>                  _presentationParameters = [];
    /// <summary>
    /// Parameter objects currently hooked, keyed by configuration property name. Unlike
    /// _numericParameters, this holds only non-null objects.
    /// </summary>
    private readonly Dictionary<string, INotifyPropertyChanged> _subscribedNumericParameters = [];
    private ConfigurationBase?                        _configuration;
}
