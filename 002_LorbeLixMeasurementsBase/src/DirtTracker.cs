/*
 * Reflects once over the tracked configuration's public properties and routes every later change
 * either to acquisition or to presentation. Subscribe sorts the properties marked with DisplayName
 * or PresentationParameter into a numeric-parameter map and a regular-parameter map, then hooks
 * the configuration's events and DynamicData streams over its channels and channel groups. Setting
 * changes that are not presentation settings, changes in the channel collection, and a nested
 * processor's tracker turning affected all set IsAcquisitionAffected to true. Presentation
 * settings and some channel-group properties instead emit on PresentationAffected. Unsubscribe
 * detaches everything and returns the tracker to its empty state, so the two calls must alternate.
 */
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using ReactiveUI;
using LorbeLix.Foundation;
using DynamicData;
using DynamicData.Binding;
using LorbeLix.Measurements.Base.Fitting;

namespace LorbeLix.Measurements.Base
{
    /// <summary>
    /// Tracks changes to a <see cref="ConfigurationBase"/> to determine
    /// when a config becomes obsolete, or dirty. Dirty status is propagatd along
    /// channel chains.
    /// </summary>
    public class DirtTracker : NotifierPropertyChanged
    {
        /// <summary>
        /// Stream subscriptions made in Subscribe, each disposed and then dropped by Unsubscribe.
        /// </summary>
        private readonly List<IDisposable> _disposables = [];
        /// <summary>
        /// Tracked non-NumericParameter properties by name; membership here is what
        /// ParameterChanged checks.
        /// </summary>
        private readonly Dictionary<string, PropertyInfo> _regularParameters = [];
        /// <summary>
        /// Tracked NumericParameter properties by name, each with a handler attached to the
        /// instance it holds.
        /// </summary>
        private readonly Dictionary<string, PropertyInfo> _numericParameters = [];
        /// <summary>
        /// The NumericParameter instance each tracked name currently has a handler attached to.
        /// </summary>
        private readonly Dictionary<string, INotifyPropertyChanged> _numericParameterInstances = [];
        /// <summary>
        /// Overlaps the two maps: a name in this set emits on PresentationAffected instead of
        /// setting IsAcquisitionAffected.
        /// </summary>
        private readonly HashSet<string> _presentationParameters = [];

        /// <summary>
        /// Has no replay, so a subscriber added after a change does not see that change.
        /// </summary>
        private readonly Subject<Unit> _presentationAffected = new();

        /// <summary>
        /// Null whenever the tracker is not subscribed; Unsubscribe uses that null as its guard.
        /// </summary>
        private ConfigurationBase _configuration;

        /// <summary>
        /// Gets a value indicating whether acquisition is affected.
        /// </summary>
        public bool IsAcquisitionAffected
        {
            get;
            // Nothing in this class ever sets this back to false, so clearing the flag is left to
            // whoever reads it.
            set => NotifyPropertyChanged(ref field, value);
        }

        /// <summary>
        /// Gets a subject to notify when a presentation parameter has changed.
        /// </summary>
        public IObservable<Unit> PresentationAffected => _presentationAffected.AsObservable();

        /// <summary>
        /// Subscribe to changes of a <see cref="ConfigurationBase"/>.
        /// </summary>
        /// <param name="configuration">The configuration to track.</param>
        public void Subscribe(ConfigurationBase configuration)
        {
            // A tracker follows one configuration at a time, so Unsubscribe must run before a
            // second Subscribe.
            Checker.ShouldBe(_configuration == null);
            Checker.ShouldBe(_disposables.Count == 0);
            Checker.ShouldBe(_regularParameters.Count == 0);
            Checker.ShouldBe(_numericParameters.Count == 0);
            Checker.ShouldBe(_presentationParameters.Count == 0);

            _configuration = configuration;

            //record config properties
            foreach (var property in _configuration.GetType().GetProperties())
            {
                // Properties carrying neither attribute are ignored, so changes to them mark
                // nothing.
                if (property.IsDefined<DisplayNameAttribute>() || property.IsDefined<PresentationParameterAttribute>())
                {
                    // Name is skipped even when it is attributed, so renaming never counts as a
                    // change.
                    if (property.Name == nameof(ConfigurationBase.Name))
                    {
                        continue;
                    }

                    // Compares type names so that any closed NumericParameter<T> matches:
                    // NumericParameter<int> and NumericParameter<double> both have Name
                    // "NumericParameter`1", the same as the open generic type.
                    if (property.PropertyType.Name == typeof(NumericParameter<>).Name) //NumericParameter
                    {
                        _numericParameters[property.Name] = property;
                        // Attaches to the instance the property holds now; ParameterChanged
                        // re-attaches when the property is assigned a new instance.
                        SubscribeNumericParameter(property.Name);
                    }
                    else //regular parameter (which could be a class instance)
                    {
                        _regularParameters[property.Name] = property;
                    }

                    // Checked separately from the branch above, so a presentation parameter still
                    // sits in one of the two maps.
                    if (property.IsDefined<PresentationParameterAttribute>())
                    {
                        _presentationParameters.Add(property.Name);
                    }
                }
            }

            //listen for changes to configuration artifacts
            _disposables.Add(_configuration.AllChannels.Connect()
                .WhenAnyPropertyChanged()
                .Subscribe(_ => { IsAcquisitionAffected = true; }));

            // The stream above covers property changes on existing channels; this one covers
            // channels being added or removed.
            _disposables.Add(_configuration.AllChannels.Connect()
                .CountChanged()
                .Subscribe(_ => { IsAcquisitionAffected = true; }));

            // Propagates dirtiness up channel chains. A channel whose Channel is an IProcessor
            // contributes that processor's tracker, and AutoRefresh with transform-on-refresh
            // picks up a swapped Channel. A tracker enters the filtered set when its flag becomes
            // true, and OnItemAdded then sets this tracker's flag; a tracker whose flag goes back
            // to false leaves the set and can be added again later.
            _disposables.Add(_configuration.AllChannels.Connect()
                .AutoRefresh(ch => ch.Channel)
                .Filter(ch => ch.Channel is IProcessor)
                .Transform(ch => ((IProcessor) ch.Channel).DirtTracker, true)
                .AutoRefresh(tracker => tracker.IsAcquisitionAffected)
                .Filter(tracker => tracker.IsAcquisitionAffected)
                .OnItemAdded(_ => { IsAcquisitionAffected = true; })
                .Subscribe());

            // Changes to HidePeakAtT0, Name and Fitting on a channel group only need a redraw, not
            // a new acquisition.
            _disposables.Add(_configuration.ChannelGroups.Connect()
                .WhenPropertyChanged(group => group.HidePeakAtT0)
                .Subscribe(_ => NotifyPresentationAffected()));

            _disposables.Add(_configuration.ChannelGroups.Connect()
                .WhenPropertyChanged(group => group.Name)
                .Subscribe(_ => NotifyPresentationAffected()));

            _disposables.Add(_configuration.ChannelGroups.Connect()
                .WhenPropertyChanged(group => group.Fitting)
                .Subscribe(_ => NotifyPresentationAffected()));

            // Plain events hold this tracker through the configuration until Unsubscribe removes
            // them.
            _configuration.PropertyChanged += ParameterChanged;
            _configuration.AcquisitionAffected += AcquisitionAffected;
        }

        /// <summary>
        /// Dispose all subscriptions
        /// </summary>
        public void Unsubscribe()
        {
            // Lets Unsubscribe run on a tracker that was never subscribed, or run twice, without
            // doing anything.
            if (_configuration == null)
            {
                return;
            }

            // Must run while _numericParameters is still set, because the detach walks its
            // names.
            foreach (var name in _numericParameters.Keys)
            {
                UnsubscribeNumericParameter(name);
            }

            _configuration.PropertyChanged -= ParameterChanged;
            _configuration.AcquisitionAffected -= AcquisitionAffected;
            _regularParameters.Clear();
            _numericParameters.Clear();
            _presentationParameters.Clear();
            
            foreach (var disposable in _disposables)
            {
                disposable.Dispose();
            }

            _disposables.Clear();

            _configuration = null;
        }

        /// <summary>
        /// Reads the property's current value by reflection; a null instance gets no handler.
        /// </summary>
        private void SubscribeNumericParameter(string name)
        {
            var parameter = (INotifyPropertyChanged)_numericParameters[name].GetValue(_configuration);
            if (parameter != null)
            {
                parameter.PropertyChanged += NumericParameterChanged;
                _numericParameterInstances[name] = parameter;
            }
        }

        private void UnsubscribeNumericParameter(string name)
        {
            if (_numericParameterInstances.Remove(name, out var parameter))
            {
                parameter.PropertyChanged -= NumericParameterChanged;
            }
        }

        /// <summary>
        /// A property name found in neither map, such as Name or an unattributed property, leaves
        /// both outputs untouched.
        /// </summary>
        private void ParameterChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_regularParameters.ContainsKey(e.PropertyName))
            {
                if (_presentationParameters.Contains(e.PropertyName))
                {
                    NotifyPresentationAffected();
                }
                else
                {
                    IsAcquisitionAffected = true;
                }
            }

            if (_numericParameters.ContainsKey(e.PropertyName)) //recursive parameter changed
            {
                //Re-subscribe to change events, e.g. when user swapped class instance
                UnsubscribeNumericParameter(e.PropertyName);
                SubscribeNumericParameter(e.PropertyName);

                // Assigning a new NumericParameter instance counts as a change in itself, even
                // when its Value is equal.
                if (_presentationParameters.Contains(e.PropertyName))
                {
                    NotifyPresentationAffected();
                }
                else
                {
                    IsAcquisitionAffected = true;
                }
            }
        }

        /// <summary>
        /// Lets the configuration report changes that it detects itself, outside of property
        /// notifications.
        /// </summary>
        private void AcquisitionAffected(object sender, EventArgs e)
        {
            IsAcquisitionAffected = true;
        }

        private void NotifyPresentationAffected()
        {
            _presentationAffected.OnNext(Unit.Default);
        }

        private void NumericParameterChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender is the NumericParameter itself, and the only notification expected from
            // it is for its Value.
            Checker.ShouldBe(e.PropertyName == nameof(NumericParameter<int>.Value));

            var name = _numericParameterInstances.FirstOrDefault(p => ReferenceEquals(p.Value, sender)).Key;
            if (name != null && _presentationParameters.Contains(name))
            {
                NotifyPresentationAffected();
            }
            else
            {
                IsAcquisitionAffected = true;
            }
        }
    }
}
