// Stand-in for Syncfusion's docking manager (stubs/Syncfusion), written from the program's calls.
// It draws nothing and opens no windows. It holds its DockItems in ItemsSource and keeps, in
// Children, one ContentControl per item in the same order; that control shows the item's Content
// and carries the item's state as the attached properties State, SideInDockedMode and
// TargetNameInDockedMode. A change of an item's state (on the item or through SetState) is held on
// both and then announced, with that control as sender, by DockStateChanging and DockStateChanged;
// DockStateChanged is not raised for a change to Float, because its listeners expect the element
// inside a NativeFloatWindow, and this stand-in has none.
// SaveDockState writes the items' names and states as XML (ArrayOfDockingParams/DockingParams, the
// format the program reads back); LoadDockState applies a saved file to the items of the same name.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace Syncfusion.Windows.Tools.Controls;

public enum DockState
{
    Dock,
    Float,
    Document,
    AutoHidden,
    Hidden,
}

public enum DockSide
{
    Left,
    Top,
    Right,
    Bottom,
    Tabbed,
}

public enum DockAbility
{
    None,
    All,
}

public delegate void DockStateChangingEventHandler(FrameworkElement sender, DockStateChangingEventArgs e);

public delegate void DockStateChangedEventHandler(FrameworkElement sender, DockStateEventArgs e);

public class DockStateChangingEventArgs : EventArgs
{
    internal DockStateChangingEventArgs(DockState presentState, DockState targetState)
    {
        PresentState = presentState;
        TargetState = targetState;
    }

    public DockState PresentState { get; }

    public DockState TargetState { get; }
}

public class DockStateEventArgs : EventArgs
{
    internal DockStateEventArgs(DockState newState) => NewState = newState;

    public DockState NewState { get; }
}

/// <summary>One pane of a <see cref="DockingManager"/>: its content, header, state and options.</summary>
public class DockItem : DependencyObject
{
    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
        nameof(Header), typeof(object), typeof(DockItem), new PropertyMetadata(null));

    public static readonly DependencyProperty HeaderTemplateProperty = DependencyProperty.Register(
        nameof(HeaderTemplate), typeof(DataTemplate), typeof(DockItem), new PropertyMetadata(null));

    public static readonly DependencyProperty ContentProperty = DependencyProperty.Register(
        nameof(Content), typeof(FrameworkElement), typeof(DockItem),
        new PropertyMetadata(null, (d, _) => ((DockItem)d).Owner?.OnItemContentChanged((DockItem)d)));

    public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
        nameof(State), typeof(DockState), typeof(DockItem),
        new PropertyMetadata(DockState.Dock, (d, e) => ((DockItem)d).Owner?.OnItemStateChanged((DockItem)d, (DockState)e.OldValue, (DockState)e.NewValue)));

    public static readonly DependencyProperty SideInDockedModeProperty = DependencyProperty.Register(
        nameof(SideInDockedMode), typeof(DockSide), typeof(DockItem),
        new PropertyMetadata(DockSide.Left, (d, _) => ((DockItem)d).Owner?.CopyItemToHost((DockItem)d)));

    public static readonly DependencyProperty TargetNameInDockedModeProperty = DependencyProperty.Register(
        nameof(TargetNameInDockedMode), typeof(string), typeof(DockItem),
        new PropertyMetadata(string.Empty, (d, _) => ((DockItem)d).Owner?.CopyItemToHost((DockItem)d)));

    public string Name { get; set; } = string.Empty;

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public DataTemplate? HeaderTemplate
    {
        get => (DataTemplate?)GetValue(HeaderTemplateProperty);
        set => SetValue(HeaderTemplateProperty, value);
    }

    public FrameworkElement? Content
    {
        get => (FrameworkElement?)GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    public DockState State
    {
        get => (DockState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public DockSide SideInDockedMode
    {
        get => (DockSide)GetValue(SideInDockedModeProperty);
        set => SetValue(SideInDockedModeProperty, value);
    }

    public string TargetNameInDockedMode
    {
        get => (string)GetValue(TargetNameInDockedModeProperty);
        set => SetValue(TargetNameInDockedModeProperty, value);
    }

    public double DesiredWidthInDockedMode { get; set; } = double.NaN;

    public double DesiredHeightInDockedMode { get; set; } = double.NaN;

    public DockAbility DockAbility { get; set; } = DockAbility.All;

    public bool CanClose { get; set; } = true;

    public bool CanDock { get; set; } = true;

    public bool CanDocument { get; set; } = true;

    public bool CanDrag { get; set; } = true;

    public bool CanDragTab { get; set; } = true;

    public bool CanFloat { get; set; } = true;

    public bool CanFloatMaximize { get; set; }

    public bool CanMaximize { get; set; }

    public bool CanMinimize { get; set; }

    public bool ShowInTaskbar { get; set; }

    /// <summary>The manager whose ItemsSource holds this item, if any.</summary>
    internal DockingManager? Owner { get; set; }
}

public class DockingManager : ContentControl
{
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
        nameof(ItemsSource), typeof(ObservableCollection<DockItem>), typeof(DockingManager),
        new PropertyMetadata(null, (d, e) => ((DockingManager)d).OnItemsSourceChanged(e)));

    public static readonly DependencyProperty ActiveWindowProperty = DependencyProperty.Register(
        nameof(ActiveWindow), typeof(FrameworkElement), typeof(DockingManager),
        new PropertyMetadata(null, (d, e) => ((DockingManager)d).ActiveWindowChanged?.Invoke(d, e)));

    public static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
        "State", typeof(DockState), typeof(DockingManager),
        new PropertyMetadata(DockState.Dock, (d, e) => OnHostStateChanged(d, (DockState)e.OldValue, (DockState)e.NewValue)));

    public static readonly DependencyProperty SideInDockedModeProperty = DependencyProperty.RegisterAttached(
        "SideInDockedMode", typeof(DockSide), typeof(DockingManager), new PropertyMetadata(DockSide.Left));

    public static readonly DependencyProperty TargetNameInDockedModeProperty = DependencyProperty.RegisterAttached(
        "TargetNameInDockedMode", typeof(string), typeof(DockingManager), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty FloatingWindowRectProperty = DependencyProperty.RegisterAttached(
        "FloatingWindowRect", typeof(Rect), typeof(DockingManager), new PropertyMetadata(Rect.Empty));

    /// <summary>Links a host control in Children back to its item.</summary>
    private static readonly DependencyProperty HostedItemProperty = DependencyProperty.RegisterAttached(
        "HostedItem", typeof(DockItem), typeof(DockingManager), new PropertyMetadata(null));

    private static readonly Regex _elementName = new("^[A-Za-z_][A-Za-z0-9_]*$");

    private readonly Dictionary<DockItem, ContentControl> _hosts = new();

    public event DockStateChangingEventHandler? DockStateChanging;

    public event DockStateChangedEventHandler? DockStateChanged;

    /// <summary>Declared for subscribers; this manager shows no windows a user could activate, so it is never raised.</summary>
    public event RoutedEventHandler? WindowActivated;

    /// <summary>Raised when <see cref="ActiveWindow"/> changes, for example through <see cref="ActivateWindow"/>.</summary>
    public event PropertyChangedCallback? ActiveWindowChanged;

    public ObservableCollection<DockItem> ItemsSource
    {
        get => (ObservableCollection<DockItem>)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>The host control of each item, in the order of <see cref="ItemsSource"/>.</summary>
    public ObservableCollection<FrameworkElement> Children { get; } = new();

    public FrameworkElement? ActiveWindow
    {
        get => (FrameworkElement?)GetValue(ActiveWindowProperty);
        set => SetValue(ActiveWindowProperty, value);
    }

    public DocumentContainer DocContainer { get; } = new();

    public static DockState GetState(DependencyObject element) => (DockState)element.GetValue(StateProperty);

    public static void SetState(DependencyObject element, DockState value) => element.SetValue(StateProperty, value);

    public static DockSide GetSideInDockedMode(DependencyObject element) => (DockSide)element.GetValue(SideInDockedModeProperty);

    public static void SetSideInDockedMode(DependencyObject element, DockSide value) => element.SetValue(SideInDockedModeProperty, value);

    public static string GetTargetNameInDockedMode(DependencyObject element) => (string)element.GetValue(TargetNameInDockedModeProperty);

    public static void SetTargetNameInDockedMode(DependencyObject element, string value) => element.SetValue(TargetNameInDockedModeProperty, value);

    public static Rect GetFloatingWindowRect(DependencyObject element) => (Rect)element.GetValue(FloatingWindowRectProperty);

    public static void SetFloatingWindowRect(DependencyObject element, Rect value) => element.SetValue(FloatingWindowRectProperty, value);

    /// <summary>Makes the host of the item with this name the active window; an unknown name changes nothing.</summary>
    public void ActivateWindow(string name)
    {
        var item = ItemsSource?.FirstOrDefault(i => i.Name == name);
        if (item is not null && _hosts.TryGetValue(item, out var host))
            ActiveWindow = host;
    }

    /// <summary>Writes each item's name, state, side and tab target to the file, in item order.</summary>
    public void SaveDockState(string path)
    {
        var root = new XElement("ArrayOfDockingParams",
            (ItemsSource ?? []).Select(item => new XElement("DockingParams",
                new XElement("Name", item.Name),
                new XElement("State", item.State),
                new XElement("SideInDockedMode", item.SideInDockedMode),
                new XElement("TargetNameInDockedMode", item.TargetNameInDockedMode))));
        root.Save(path);
    }

    /// <summary>
    /// Applies a file written by <see cref="SaveDockState"/> to the items of the same name and returns
    /// true; returns false, changing nothing, when the file is missing or not such a file.
    /// </summary>
    public bool LoadDockState(string path)
    {
        if (!File.Exists(path)) return false;

        XElement root;
        try
        {
            root = XElement.Load(path);
        }
        catch (System.Xml.XmlException)
        {
            return false;
        }

        if (root.Name != "ArrayOfDockingParams") return false;

        foreach (var entry in root.Elements("DockingParams"))
        {
            var name = (string?)entry.Element("Name");
            var item = ItemsSource?.FirstOrDefault(i => i.Name == name);
            if (item is null) continue;

            if (Enum.TryParse<DockSide>((string?)entry.Element("SideInDockedMode"), out var side))
                item.SideInDockedMode = side;
            if (entry.Element("TargetNameInDockedMode") is { } target)
                item.TargetNameInDockedMode = target.Value;
            if (Enum.TryParse<DockState>((string?)entry.Element("State"), out var state))
                item.State = state;
        }

        return true;
    }

    internal void OnItemContentChanged(DockItem item)
    {
        if (_hosts.TryGetValue(item, out var host))
            host.Content = item.Content;
    }

    internal void CopyItemToHost(DockItem item)
    {
        if (!_hosts.TryGetValue(item, out var host)) return;

        SetSideInDockedMode(host, item.SideInDockedMode);
        SetTargetNameInDockedMode(host, item.TargetNameInDockedMode);
        if (GetState(host) != item.State)
            SetState(host, item.State);
    }

    internal void OnItemStateChanged(DockItem item, DockState oldState, DockState newState)
    {
        if (!_hosts.TryGetValue(item, out var host)) return;

        // Setting the host's attached state announces the change (see OnHostStateChanged).
        if (GetState(host) != newState)
            SetState(host, newState);
    }

    private static void OnHostStateChanged(DependencyObject element, DockState oldState, DockState newState)
    {
        if (element.GetValue(HostedItemProperty) is not DockItem item || item.Owner is not { } manager)
            return;

        item.State = newState;

        var host = (FrameworkElement)element;
        manager.DockStateChanging?.Invoke(host, new DockStateChangingEventArgs(oldState, newState));
        if (newState != DockState.Float)
            manager.DockStateChanged?.Invoke(host, new DockStateEventArgs(newState));
    }

    private void OnItemsSourceChanged(DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is INotifyCollectionChanged oldItems)
            oldItems.CollectionChanged -= OnItemsChanged;
        if (e.NewValue is INotifyCollectionChanged newItems)
            newItems.CollectionChanged += OnItemsChanged;
        SyncHosts();
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => SyncHosts();

    /// <summary>Drops the hosts of removed items, makes hosts for new items and lists them in item order.</summary>
    private void SyncHosts()
    {
        var items = ItemsSource?.ToList() ?? [];

        foreach (var removed in _hosts.Keys.Except(items).ToList())
        {
            var host = _hosts[removed];
            host.Content = null;
            host.ClearValue(HostedItemProperty);
            _hosts.Remove(removed);
            if (removed.Owner == this)
                removed.Owner = null;
        }

        foreach (var item in items)
        {
            if (_hosts.ContainsKey(item)) continue;

            var host = new ContentControl { Content = item.Content };
            if (_elementName.IsMatch(item.Name))
                host.Name = item.Name;
            SetState(host, item.State);
            SetSideInDockedMode(host, item.SideInDockedMode);
            SetTargetNameInDockedMode(host, item.TargetNameInDockedMode);
            host.SetValue(HostedItemProperty, item);
            item.Owner = this;
            _hosts.Add(item, host);
        }

        Children.Clear();
        foreach (var item in items.Distinct())
            Children.Add(_hosts[item]);
    }
}

/// <summary>The document area of a <see cref="DockingManager"/>; holds its options and the pin flags of items.</summary>
public class DocumentContainer : Control
{
    public static readonly DependencyProperty AddTabDocumentAtLastProperty = DependencyProperty.Register(
        nameof(AddTabDocumentAtLast), typeof(bool), typeof(DocumentContainer), new PropertyMetadata(false));

    public static readonly DependencyProperty AllowPinProperty = DependencyProperty.RegisterAttached(
        "AllowPin", typeof(bool), typeof(DocumentContainer), new PropertyMetadata(false));

    public static readonly DependencyProperty ShowPinProperty = DependencyProperty.RegisterAttached(
        "ShowPin", typeof(bool), typeof(DocumentContainer), new PropertyMetadata(false));

    public static readonly DependencyProperty IsPinnedProperty = DependencyProperty.RegisterAttached(
        "IsPinned", typeof(bool), typeof(DocumentContainer), new PropertyMetadata(false));

    public bool AddTabDocumentAtLast
    {
        get => (bool)GetValue(AddTabDocumentAtLastProperty);
        set => SetValue(AddTabDocumentAtLastProperty, value);
    }

    public static bool GetAllowPin(DependencyObject obj) => (bool)obj.GetValue(AllowPinProperty);

    public static void SetAllowPin(DependencyObject obj, bool value) => obj.SetValue(AllowPinProperty, value);

    public static bool GetShowPin(DependencyObject obj) => (bool)obj.GetValue(ShowPinProperty);

    public static void SetShowPin(DependencyObject obj, bool value) => obj.SetValue(ShowPinProperty, value);

    public static bool GetIsPinned(DependencyObject obj) => (bool)obj.GetValue(IsPinnedProperty);

    public static void SetIsPinned(DependencyObject obj, bool value) => obj.SetValue(IsPinnedProperty, value);
}

/// <summary>A window that would hold floating panes; this stand-in never creates one.</summary>
public class NativeFloatWindow : Window
{
    public FrameworkElement? PrimaryElement { get; private set; }

    public object? InternalDataContext { get; set; }

    public void SetNewPrimaryElement(FrameworkElement element) => PrimaryElement = element;
}

/// <summary>A tab group of docked elements.</summary>
public class DockedElementTabbedHost : Control
{
    public ObservableCollection<FrameworkElement> TabChildren { get; } = new();
}

/// <summary>The panel that splits document groups.</summary>
public class TDISplitPanel : Panel
{
}

/// <summary>The splitter between document groups.</summary>
public class Splitter : Control
{
    public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
        nameof(Orientation), typeof(Orientation), typeof(Splitter), new PropertyMetadata(Orientation.Horizontal));

    /// <summary>Declared for subscribers; nothing presses this splitter, so it is never raised.</summary>
    public event EventHandler? IsPressedChanged;

    public Orientation Orientation
    {
        get => (Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }
}
