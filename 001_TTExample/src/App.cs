/*
 * Gates startup of the WPF application: it exits with code 1 when no Time Tagger is found, and
 * with code 2 on any arguments other than a lone "-test". In test mode it shuts down after ten
 * seconds.
 */
using System;
using System.Windows;
using System.Windows.Threading;

using ElriVik.TimeTagger;

namespace TTExample;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application {
    protected override void OnStartup(StartupEventArgs e) {
        base.OnStartup( e );
        // Check for attached device
        if( TT.scanTimeTagger().Length == 0 ) {
            MessageBox.Show( "No Time Tagger detected. Application will close now!", "No Device Detected", MessageBoxButton.OK, MessageBoxImage.Error );
            Current.Shutdown( 1 );
            return;
        }
        // Normal mode is without arguments, "-test" mode has '-test' argument
        if( e.Args.Length > 0 ) {
            if( e.Args.Length > 1 || e.Args[ 0 ] != "-test" ) {
                Current.Shutdown( 2 );
                return;
            }
            // The first tick, ten seconds after startup, ends the app with exit code 0, since the
            // handler shuts down unconditionally.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds( 10 ) };
            timer.Tick += timer_Tick;
            timer.Start();
        }
    }

    private void timer_Tick( object sender, EventArgs e ) {
        Current.Shutdown( 0 );
    }
}
