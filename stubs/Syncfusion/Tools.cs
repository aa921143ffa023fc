// Stand-in for Syncfusion's ComboBoxAdv and TabItemExt (stubs/Syncfusion), written from the
// program's calls. Plain WPF controls that also hold the extra values the program sets.
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace Syncfusion.Windows.Tools.Controls;

public class ComboBoxAdv : ComboBox
{
    /// <summary>
    /// In this stub AllowMultiSelect is only held: the control stays a single-selection ComboBox
    /// and SelectedItems is not kept in step with what the user picks.
    /// </summary>
    public static readonly DependencyProperty AllowMultiSelectProperty = DependencyProperty.Register(
        nameof(AllowMultiSelect), typeof(bool), typeof(ComboBoxAdv), new PropertyMetadata(false));

    public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register(
        nameof(SelectedItems), typeof(IEnumerable), typeof(ComboBoxAdv),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public bool AllowMultiSelect
    {
        get => (bool)GetValue(AllowMultiSelectProperty);
        set => SetValue(AllowMultiSelectProperty, value);
    }

    public IEnumerable? SelectedItems
    {
        get => (IEnumerable?)GetValue(SelectedItemsProperty);
        set => SetValue(SelectedItemsProperty, value);
    }
}

public class TabItemExt : TabItem
{
    public static readonly DependencyProperty CanCloseProperty = DependencyProperty.Register(
        nameof(CanClose), typeof(bool), typeof(TabItemExt), new PropertyMetadata(true));

    public bool CanClose
    {
        get => (bool)GetValue(CanCloseProperty);
        set => SetValue(CanCloseProperty, value);
    }
}
