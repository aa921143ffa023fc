/*
 * Backs the dialog that creates a new channel source, or shows an existing one for editing, in a
 * property grid. The parameterless constructor gathers the registered channel sources and selects
 * the first one. Selecting a source builds a fresh instance of its type as Configuration. Adding
 * puts that instance into the shared channel pool and builds the next fresh instance. The other
 * constructor shows a given source; its edit command only shows a not-implemented message. Both
 * constructors adjust which property names the grid hides and register the custom editors it uses.
 */
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using Syncfusion.Windows.PropertyGrid;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Splat;
using System.Collections.ObjectModel;
using LorbeLix.Widgets; 
using DynamicData;
using System.Reactive;

namespace LorbeLix.ChannelViews;

public class AddChannelDialogViewModel : ReactiveObject
{
    /// <summary>
    /// Resolved once from the Splat locator when the view model is constructed; added channels go
    /// into this pool's AvailableChannels.
    /// </summary>
    private readonly ChannelPool _channelPool = Splat.Locator.Current.GetService<ChannelPool>();

    private readonly ILogger<Context> _logger = Context.Logger;

    /// <summary>
    /// Read through InstrumentsContext on every access, so the Virtual check in the constructor
    /// sees the tagger current at that moment.
    /// </summary>
    private static MetaTimeTagger MetaTimeTagger => InstrumentsContext.MetaTimeTagger;

    //! Some properties that may exist in a source channel should always be hidden if it's a non-physical channel. I.e.
    //! only for the sake of code reuse use physical channel sources as non physical channels and hide the unnecessary
    //! properties using this property
    private readonly ObservableCollection<string> _physicalOnlyPropertiesCollection = new() { "IsTestChannel",
                                                                                               "DeadTimeP",
                                                                                               "DeadTimeN",
                                                                                               "DelayP",
                                                                                               "DelayN",
                                                                                               "TriggerLevel" };
    

    /// <summary>
    /// Property names the grid hides. Each instance starts with its own copy of this list, and the
    /// physical-only names are removed and re-added on top of it as the selection or edited source
    /// changes.
    /// </summary>
    public ObservableCollection<string> HidePropertiesCollection
    {
        get;
    } = new ObservableCollection<string>() { "Name",
                                                    "Category",
                                                    "IsChannelInUse",
                                                    "BackendChannelSource",
                                                    "Id",
                                                    "ThrownExceptions",
                                                    "Changing",
                                                    "Changed",
                                                    "ChannelNumber" };

    private bool _isEditMode;

    public bool IsEditMode
    {
        get => _isEditMode;
        set => this.RaiseAndSetIfChanged(ref _isEditMode, value);
    }

    private IChannelSource _configuration;

    /// <summary>
    /// Stored in _channelRef, declared below; changing it does not rebuild Configuration by itself,
    /// since SelectChannelSource has to be called.
    /// </summary>
    public IChannelSource SelectedSource
    {
        get => _channelRef;
        set => this.RaiseAndSetIfChanged(ref _channelRef, value);
    }

    public IChannelSource Configuration
    {
        get => _configuration;
        set => this.RaiseAndSetIfChanged(ref _configuration, value);
    }


    private IChannelSource _channelRef;

    public string ChannelDescription
    {
        get;
    }

    public CustomEditorCollection CustomEditorCollection
    {
        get; private set;
    }

    public IList<IChannelSource> ChannelSources
    {
        get;
    }

    public ReactiveCommand<Unit, Unit> SelectChannelSourceCommand
    {
        get;
    }
    public ReactiveCommand<Unit, Unit> AddChannelSourceCommand
    {
        get;
    }
    public ReactiveCommand<Unit, Unit> EditChannelSourceCommand
    {
        get;
    }

    //! Constructor for adding a channel
    public AddChannelDialogViewModel()
    {
        IsEditMode = false;
        // Every IChannelSource registered with Splat is listed, with one entry per registration.
        ChannelSources = Splat.Locator.Current.GetServices<IChannelSource>().ToList();

        if (!MetaTimeTagger.Virtual)
        {
            // On a non-virtual tagger the Backend source is dropped from the list; First throws if
            // no source of that type is registered.
            ChannelSources.Remove(ChannelSources.First(ch => ch.ChannelType == ChannelType.Backend));
        }

        // The commands can run only while IsEditMode is false, and they follow later changes to
        // it. EditChannelSourceCommand stays null when this constructor is used.
        var canAddOrEdit = this.WhenAnyValue(x => x.IsEditMode, (value) => value == false);

        SelectChannelSourceCommand = ReactiveCommand.Create(SelectChannelSource, 
                                                            canAddOrEdit);

        AddChannelSourceCommand = ReactiveCommand.Create(AddChannelSource,
                                                      canAddOrEdit);

        //! Set currently selected channel source
        SelectedSource = ChannelSources[0];
        // Called directly so Configuration and the hidden properties match the first source before
        // the dialog opens; ChannelSources[0] throws if the list is empty.
        SelectChannelSource();
         
        SetupPropertyGridEditors();

        _logger.LogDebug("Create a common 'Widget' for property grid!");
    }

    //! Constructor for editing a channel
    public AddChannelDialogViewModel(IChannelSource channelSource)
    {
        IsEditMode = true;
        
        Configuration = channelSource;

        // Removing first and re-adding only when needed keeps each physical-only name in the list
        // at most once.
        HidePropertiesCollection.RemoveMany(_physicalOnlyPropertiesCollection);

        if (channelSource is NonPhysicalChannel)
        {   
            HidePropertiesCollection.AddRange(_physicalOnlyPropertiesCollection);
        }

        ChannelDescription = "Editing: " + channelSource.DisplayName;

        // The edit command can run only while IsEditMode is true. The select and add commands stay
        // null when this constructor is used.
        var canEdit = this.WhenAnyValue(x => x.IsEditMode, (value) => value == true);

        EditChannelSourceCommand = ReactiveCommand.Create(EditChannel, canEdit);

        SetupPropertyGridEditors();
    }


    private static void EditChannel()
    {
        ChromelessMessageBox.ShowNotImplemented();
    }

    private void SelectChannelSource()
    {
        HidePropertiesCollection.RemoveMany(_physicalOnlyPropertiesCollection);

        // Only Backend sources show the physical-only properties; every other type hides them, so
        // the grid never lists the same name twice.
        if (SelectedSource.ChannelType != ChannelType.Backend)
        {
            HidePropertiesCollection.AddRange(_physicalOnlyPropertiesCollection);
        }

        // The selected entry acts as a template: a new object of its runtime type is created, so
        // the listed sources themselves are never put into the pool. The type needs a public
        // parameterless constructor, or Activator throws.
        Configuration = (IChannelSource) Activator.CreateInstance(SelectedSource.GetType())!;
    }

    private void AddChannelSource()
    {
        // Nothing is added while no configuration exists.
        if (Configuration == null)
        {
            return;
        }

        // The configuration is added as IChannel; a source that does not implement IChannel adds
        // null to the pool. A fresh instance of the selected source then replaces Configuration,
        // so each add puts a new object in the pool.
        _channelPool.AvailableChannels.Add(Configuration as IChannel);
        _logger.LogDebug(Configuration.DisplayName + " added without any checks!");
        _logger.LogInformation(Configuration.DisplayName + " added");
        SelectChannelSource();
    }

    /// <summary>
    /// Mapping different property types! Each class that used in property grid should be added here!
    /// </summary>
    private void SetupPropertyGridEditors()
    {
        // Each entry pairs a property type with the editor the grid uses for it. NumericParameter
        // of int, long and double share NumericUnitEditor. Single IChannel or IChannelSource
        // references use ChannelEditor, and ObservableCollections of either use
        // MultiChannelEditor. A property whose exact type is not listed gets no editor from this
        // collection.
        var pg = new CustomEditorCollection()
                 {
                     new CustomEditor
                     {
                         Editor = new NumericUnitEditor(),
                         PropertyType = typeof(NumericParameter<int>),
                         HasPropertyType = true
                     },
                     new CustomEditor
                     {
                         Editor = new NumericUnitEditor(),
                         PropertyType = typeof(NumericParameter<long>),
                         HasPropertyType = true
                     },
                     new CustomEditor
                     {
                         Editor = new NumericUnitEditor(),
                         PropertyType = typeof(NumericParameter<double>),
                         HasPropertyType = true
                     },
                     new CustomEditor
                     {
                         Editor = new ChannelEditor(),
                         PropertyType = typeof(IChannel),
                         HasPropertyType = true
                     },
                     new CustomEditor
                     {
                         Editor = new ChannelEditor(),
                         PropertyType = typeof(IChannelSource),
                         HasPropertyType = true
                     },

                     new CustomEditor
                     {
                         Editor = new MultiChannelEditor(),
                         PropertyType = typeof(ObservableCollection<IChannel>),
                         HasPropertyType = true
                     },
                     new CustomEditor
                     {
                         Editor = new MultiChannelEditor(),
                         PropertyType = typeof(ObservableCollection<IChannelSource>),
                         HasPropertyType = true
                     }
                 };

        // Set once per constructor call and not raised as a change, so the grid has to read it
        // after construction.
        CustomEditorCollection = pg;
    }
}
