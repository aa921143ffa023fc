/*
 * Extends the Syncfusion property grid by reworking the visual tree of each generated property
 * row. Changes that can alter the rows queue a deferred pass over every PropertyViewItem: loading,
 * a new selected object, a change to the hidden-properties collection or its contents, the
 * read-only list, the links, and an explicit refresh. Each pass replaces the built-in tooltips
 * with the property description, locks the value editors of read-only properties, and shows or
 * hides a documentation button beside the name. Template parts are found by name, so the grid
 * template must keep those names.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Syncfusion.Windows.PropertyGrid;

namespace LorbeLix.Widgets;

/// <summary>
/// A documentation link for one property, matched by property name. Open runs when its button is
/// clicked.
/// </summary>
internal sealed record PropertyDocumentationLink(string PropertyName, string ToolTip, Action Open);

public class ImprovedPropertyGrid : PropertyGrid
{
    /// <summary>
    /// These are the names of template parts inside each PropertyViewItem. The visual-tree pass
    /// looks them up with First, so every row template must contain them.
    /// </summary>
    private const string _propertyValueContentPresenterName = "PART_Content1";
    private const string _propertyNameContentPresenterName = "PART_Content";
    private const string _propertyNameCellBorderName = "Border";
    private const string _documentationLinkPanelName = "DocumentationLinkPanel";

    /// <summary>
    /// These are the names of properties whose editors are locked. Null means no property is
    /// read-only, and any change triggers a new visual-tree pass.
    /// </summary>
    public static readonly DependencyProperty ReadonlyPropertiesProperty =
        DependencyProperty.Register(
            nameof(ReadonlyProperties), typeof(ImmutableArray<string>?), typeof(ImprovedPropertyGrid),
            new PropertyMetadata(null, (d, _) => ((ImprovedPropertyGrid)d).AdjustVisualTree()));

    /// <summary>
    /// Only the first link found for a property name is used, so adding a second link for the same
    /// name has no visible effect.
    /// </summary>
    private readonly List<PropertyDocumentationLink> _documentationLinks = [];
    #region HasProperties
    /// <summary>
    /// This is read-only to callers and set only through the key, by UpdateHasProperties.
    /// </summary>
    private static readonly DependencyPropertyKey _hasPropertiesPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(HasProperties), typeof(bool), typeof(ImprovedPropertyGrid),
        new PropertyMetadata(false));

    public static readonly DependencyProperty HasPropertiesProperty = _hasPropertiesPropertyKey.DependencyProperty;
    #endregion

    /// <summary>
    /// The base properties are re-registered with callbacks for this type, so that changing the
    /// selected object or the hidden set recalculates HasProperties and reapplies the row changes.
    /// </summary>
    static ImprovedPropertyGrid()
    {
        SelectedObjectProperty.OverrideMetadata(typeof(ImprovedPropertyGrid), new FrameworkPropertyMetadata(OnSelectedObjectChanged));
        HidePropertiesCollectionProperty.OverrideMetadata(typeof(ImprovedPropertyGrid), new FrameworkPropertyMetadata(OnHidePropertiesCollectionChanged)); ;
    }

    public ImprovedPropertyGrid()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public ImmutableArray<string>? ReadonlyProperties
    {
        get => (ImmutableArray<string>?)this.GetValue(ReadonlyPropertiesProperty);
        set => this.SetValue(ReadonlyPropertiesProperty, value);
    }

    /// <summary>
    /// This text becomes the tooltip of every editor of a read-only property. It is read only
    /// during a pass, so changing it alone does not update rows already shown.
    /// </summary>
    public string? ReadOnlyReason { get; set; }

    public void AddLink(string propertyName, string toolTip, Action open)
    {
        _documentationLinks.Add(new PropertyDocumentationLink(propertyName, toolTip, open));
        this.AdjustVisualTree();
    }

    public void ClearLinks()
    {
        _documentationLinks.Clear();
        this.AdjustVisualTree();
    }

    public bool HasProperties => (bool)GetValue(HasPropertiesProperty);

    /// <summary>
    /// This hides rather than overrides the base method, so the extra pass runs only when the call
    /// is made through an ImprovedPropertyGrid reference.
    /// </summary>
    public new void RefreshPropertygrid()
    {
        base.RefreshPropertygrid();

        AdjustVisualTree();
    }

    private static void OnSelectedObjectChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var grid = (ImprovedPropertyGrid)d;
        grid.UpdateHasProperties();
        grid.AdjustVisualTree();
    }

    private static void OnHidePropertiesCollectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var grid = (ImprovedPropertyGrid)d;

        if (e.OldValue is INotifyCollectionChanged oldIncc)
        {
            oldIncc.CollectionChanged -= grid.OnHideCollectionChanged;
        }

        // The handler is attached here only when the grid is already loaded. Otherwise OnLoaded
        // attaches it, which prevents a double subscription.
        if (e.NewValue is INotifyCollectionChanged newIncc && grid.IsLoaded)
        {
            newIncc.CollectionChanged += grid.OnHideCollectionChanged;
        }

        grid.UpdateHasProperties();
        grid.AdjustVisualTree();
    }

    /// <summary>
    /// OnLoaded and OnUnloaded attach and detach the hidden-collection handler in pairs, so an
    /// unloaded grid does not react to changes in that collection.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (HidePropertiesCollection is { } readonlyCollection)
        {
            readonlyCollection.CollectionChanged += OnHideCollectionChanged;
        }

        this.AdjustVisualTree();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (HidePropertiesCollection is { } readonlyCollection)
        {
            readonlyCollection.CollectionChanged -= OnHideCollectionChanged;
        }
    }

    private void OnHideCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        this.UpdateHasProperties();
        this.AdjustVisualTree();
    }

    /// <summary>
    /// A null Properties list counts as having no properties.
    /// </summary>
    private void UpdateHasProperties() => SetValue(_hasPropertiesPropertyKey, Properties?.Count > 0);

    /// <summary>
    /// The work is posted at Loaded priority so that row containers and their templates already
    /// exist when the pass runs. Each pass only sets values to their current wanted state, so
    /// running it several times is harmless.
    /// </summary>
    private void AdjustVisualTree()
        => Dispatcher.BeginInvoke(() =>
        {
            foreach (var viewItem in this.Descendants<PropertyViewItem>())
            {
                DisablePropertyValueTooltip(viewItem);
                AdjustPropertyNameTooltip(viewItem);

                UpdateReadOnlyState(viewItem);
                UpdateDocumentationLink(viewItem);
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);

    /// <summary>
    /// The name text is wrapped in a panel only when a link first exists. After that the panel
    /// stays, and its button is collapsed when the link is removed.
    /// </summary>
    private void UpdateDocumentationLink(PropertyViewItem viewItem)
    {
        var item = (PropertyItem)viewItem.DataContext;

        var link = _documentationLinks.FirstOrDefault(l => l.PropertyName == item.Name);
        var namePresenter = viewItem.Descendants<ContentPresenter>().First(x => x.Name == _propertyNameContentPresenterName);
        var panel = namePresenter.Descendants<StackPanel>().FirstOrDefault(x => x.Name == _documentationLinkPanelName);
        if (panel is null)
        {
            if (link is null)
                return;

            panel = WrapNameText(viewItem, namePresenter);
            if (panel is null)
                return;
        }

        // Index 1 is the button, because WrapNameText adds the text block first and the button
        // second.
        var linkButton = (Button)panel.Children[1];
        linkButton.Visibility = (link is null) ? Visibility.Collapsed : Visibility.Visible;
        // The click handler reads the action from Tag, so clearing Tag makes a click do nothing.
        linkButton.Tag = link?.Open;
        linkButton.ToolTip = link?.ToolTip;
    }

    /// <summary>
    /// Puts the name text block and a hidden link button into a new horizontal panel in place of
    /// the text block. It returns null when there is no text block, or when its parent is neither a
    /// Panel nor a Decorator, because only those two parents can have a child swapped.
    /// </summary>
    private static StackPanel? WrapNameText(PropertyViewItem viewItem, ContentPresenter namePresenter)
    {
        var textBlock = namePresenter.Descendants<TextBlock>().FirstOrDefault();
        var textBlockParent = (textBlock is null) ? null : VisualTreeHelper.GetParent(textBlock);
        if ((textBlock is null)
            || (textBlockParent is not Panel) && (textBlockParent is not Decorator))
        {
            return null;
        }

        var button = new Button
        {
            Style = (Style)Application.Current.FindResource("GroupButtonsStyle"),
            Content = new Rectangle
            {
                Fill = (Brush)Application.Current.FindResource("InfoCircleDrawingBrush"),
                Style = (Style)Application.Current.FindResource("RectangleSmallDrawingStyle"),
            },
            Width = 20,
            Height = 20,
            Margin = new Thickness(6, 0, 0, 0),
            IsTabStop = false,
            Visibility = Visibility.Collapsed,
        };

        AutomationProperties.SetAutomationId(button, "DocumentationButtonId");
        button.Click += (b, _) => (button.Tag as Action)?.Invoke();

        var border = viewItem.Descendants<Border>().First(x => x.Name == _propertyNameCellBorderName);
        // Hovering changes only opacity and hit testing, never Visibility, so the row layout does
        // not shift. Visibility is kept for showing whether a link exists.
        void showHideButton(bool show)
        {
            button.Opacity = show ? 1 : 0;
            button.IsHitTestVisible = show;
        }
        showHideButton(border.IsMouseOver);
        border.MouseEnter += (b, _) => showHideButton(true);
        border.MouseLeave += (b, _) => showHideButton(false);

        // The panel takes over the alignment and margin of the text block so that the pair sits
        // where the text alone sat.
        var panel = new StackPanel
        {
            Name = _documentationLinkPanelName,
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = textBlock.HorizontalAlignment,
            VerticalAlignment = textBlock.VerticalAlignment,
            Margin = textBlock.Margin,
        };

        textBlock.Margin = new Thickness(0); // huh? We introduce the margin now.
        textBlock.VerticalAlignment = VerticalAlignment.Center;

        // The panel is inserted at the text block's old index and copies its Grid and DockPanel
        // placement, so the parent lays it out in the same slot.
        if (textBlockParent is Panel panelTextBlockParent)
        {
            var index = panelTextBlockParent.Children.IndexOf(textBlock);
            panelTextBlockParent.Children.RemoveAt(index); // panel will become the parent of textblock instead of now directly the panelTextBlockParent
            panelTextBlockParent.Children.Insert(index, panel);

            Grid.SetRow(panel, Grid.GetRow(textBlock));
            Grid.SetColumn(panel, Grid.GetColumn(textBlock));

#pragma warning disable WPF0041
            Grid.SetRowSpan(panel, Grid.GetRowSpan(textBlock));
            Grid.SetColumnSpan(panel, Grid.GetColumnSpan(textBlock));
            DockPanel.SetDock(panel, DockPanel.GetDock(textBlock));
#pragma warning restore WPF0041
        }
        else
        {
            ((Decorator)textBlockParent).Child = panel;
        }

        panel.Children.Add(textBlock);
        panel.Children.Add(button);

        return panel;
    }

    /// <summary>
    /// Finds the value cell part and clears the tooltip on its first Grid.
    /// </summary>
    private static void DisablePropertyValueTooltip(PropertyViewItem viewItem)
        // We rely in our infrastructure to implement the tooltips, that's why default tooltips must be suppressed
        => ToolTipService.SetToolTip(viewItem.Descendants<ContentPresenter>().First(x => x.Name == _propertyValueContentPresenterName)
            .Descendants<Grid>().First(),
            null);

    private static void AdjustPropertyNameTooltip(PropertyViewItem viewItem)
    {
        // We rely in our infrastructure to implement the tooltips, that's why the default tooltips must be suppressed
        ToolTipService.SetToolTip(viewItem.Descendants<ContentPresenter>().First(x => x.Name == _propertyNameContentPresenterName)
            .Descendants<Grid>().First(),
            null);

        // instead we show the description there
        var item = (PropertyItem)viewItem.DataContext;
        // A property with an empty description gets no tooltip on its name cell.
        if (!string.IsNullOrEmpty(item.Description))
        {
            ToolTipService.SetToolTip(viewItem.Descendants<Border>().First(x => x.Name == _propertyNameCellBorderName),
                item.Description);
        }
    }

    /// <summary>
    /// A tooltip with the reason is set on every control in the value cell, and ShowOnDisabled lets
    /// it appear even when the control is disabled. A name that is not in the list clears both the
    /// tooltip and the lock.
    /// </summary>
    private void UpdateReadOnlyState(PropertyViewItem viewItem)
    {
        var item = (PropertyItem)viewItem.DataContext;
        var isReadOnly = ReadonlyProperties?.Contains(item.Name) ?? false;

        var valuePresenter = viewItem.Descendants<ContentPresenter>().First(x => x.Name == _propertyValueContentPresenterName);
        foreach (var c in valuePresenter.Descendants<Control>())
        {
            ToolTipService.SetShowOnDisabled(c, true);
            ToolTipService.SetToolTip(c, isReadOnly ? ReadOnlyReason : null);

            // A control that contains a text box is left alone, so that its inner text box alone
            // carries the lock. A text box is made read-only rather than disabled, which keeps its
            // text selectable, and every other control is disabled.
            if (!c.Descendants<System.Windows.Controls.Primitives.TextBoxBase>().Any())
            {
                if (c is System.Windows.Controls.Primitives.TextBoxBase tb)
                    tb.IsReadOnly = isReadOnly;
                else
                    c.IsEnabled = !isReadOnly;
            }
        }
    }
}
