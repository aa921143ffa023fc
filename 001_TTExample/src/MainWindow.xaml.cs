using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using ICSharpCode.AvalonEdit.Document;

using OxyPlot;

using ElriVik.TimeTagger;

using Examples;

namespace TTExample;

/// <summary>
/// Interaction logic for MainWindow.xaml.
/// </summary>
public partial class MainWindow : Window {
    public ExampleDescriptor CurrentExampleDescriptor { get; set; }
    public PlotModel Model { get; set; }
    public PlotController Controller { get; set; }

    // Examples offered for selection in the listbox.
    public ExampleDescriptor[] ExampleDescriptors { get; set; } = [
        new( typeof( CounterTimeTraceExample ),  "Counter Time Trace" ),
        new( typeof( CorrelationExample ),       "Correlation Measurement" ),
        new( typeof( HighResCorrelationExample), "High-Res Correlation Measurement" ),
        new( typeof( ScopeExample ),             "Scope Example" ),
        new( typeof( StartForExample ),          "StartFor Example" ),
        new( typeof( Histogram2DExample ),       "2D Histogram Example" ),
        new( typeof( VirtualChannelsExample),    "Virtual channels Demo" ),
        new( typeof( FilteringExample),          "Filtering Demo" ),
        new( typeof( RawDataAccessExample ),     "Access raw data stream" )
    ];

    /// <summary>
    /// Constructs a new TTExample window.
    /// </summary>
    public MainWindow() {
        InitializeComponent();

        // Lambda expression functioning as a SILENT TT logger in which the log level is checked
        TT.setLogger( (level, message) => {
            // level based log filtering
            if( level >= 30 ) {
                // Only levels of 30 and above are printed. Console is redirected below, so these
                // messages appear in the console box.
                Console.WriteLine( message );
            }
        } );

        // Register listbox selection
        DataContext = this;
        CurrentExampleDescriptor = ExampleDescriptors[0];

        // For displaying console descriptions in the GUI
        Console.SetOut( new GuiConsoleOut( new Progress<string>( text => {
            // Progress captures the UI context here, so text reported from a worker thread is
            // appended on the UI thread.
            consoleBox.Text += text;
            consoleBox.ScrollToEnd();
        } ) ) );

        // Selects and binds controller functionality
        Controller = new PlotController();
        Controller.BindMouseEnter( PlotCommands.HoverSnapTrack );
        Controller.BindMouseDown( OxyMouseButton.Left, PlotCommands.ZoomRectangle );
        // A click count of 2 means a right double-click resets the axes.
        Controller.BindMouseDown( OxyMouseButton.Right, OxyModifierKeys.None, 2, PlotCommands.ResetAt );

        oxyPlot.Controller = Controller;
    }

    private void ExampleSelectionListBox_SelectionChanged( object sender, SelectionChangedEventArgs e ) {
        ProcessRequest();
    }

    private void RemeasureButton_Click( object sender, RoutedEventArgs e ) {
        ProcessRequest();
    }

    private void ProcessRequest() {
        Console.WriteLine( "Acquiring Measurement Data..." );
        AvalonEdit.Text = string.Empty;
        consoleBox.Text = string.Empty;
        // The list stays disabled until the example's continuation re-enables it, so no second
        // selection starts meanwhile.
        ExampleSelectionListBox.IsEnabled = false;

        // Invoke example method
        object? obj = Activator.CreateInstance( CurrentExampleDescriptor.ExampleType );
        // Every example type needs a parameterless constructor. Anything that is not a console
        // example must be a chart example, or the cast throws.
        if( obj is IConsoleExample consoleExample ) {
            RunExample( consoleExample );
        } else {
            RunExample( (IChartExample)obj );
        }

        // Show the source code of the selected example
        object? source = Properties.Resources.ResourceManager.GetObject( CurrentExampleDescriptor.ExampleType.Name );
        // Resources are keyed by type name and stored as UTF-8 bytes. This runs before the
        // measurement finishes, since RunExample is not awaited.
        AvalonEdit.Text = source != null ? Encoding.UTF8.GetString( (byte[])source ) : "// Source code not available.";
    }

    private async void RunExample( IChartExample example ) {
        // PerformMeasurement runs on the thread pool. The continuation returns to the UI thread to
        // touch controls, and it runs even if PerformMeasurement threw.
        await Task.Run( () => example.PerformMeasurement() ).ContinueWith( task => {
            if( task.IsFaulted ) {
                Console.WriteLine( task.Exception?.GetBaseException().Message );
            } else {
                Model = example.GetPlotModel();
                oxyPlot.Model = Model;
            }
            ExampleSelectionListBox.IsEnabled = true;
        }, TaskScheduler.FromCurrentSynchronizationContext() );
    }

    private async void RunExample( IConsoleExample example ) {
        await Task.Run( () => example.PerformMeasurement() ).ContinueWith( task => {
            if( task.IsFaulted ) {
                Console.WriteLine( task.Exception?.GetBaseException().Message );
            }
            ExampleSelectionListBox.IsEnabled = true;
        }, TaskScheduler.FromCurrentSynchronizationContext() );
    }
}
