/*
 * Drives a status-bar control that turns a set of dependency properties into visible badges and a
 * main status text. Every property change, every theme change and construction funnel into
 * UpdateState, which always recomputes the whole display from the current property values rather
 * than applying deltas. UpdateState sets the device status, the overflow, log-alarm and Ethernet
 * badges and the tooltip itself, then delegates the memory badge to UpdateMemoryWarning and the
 * disk badge to UpdateDiskForecastBadge. Clicks on the overflow and log-alarm badges are turned
 * into bubbling routed events so ancestors can react without holding a reference to the inner
 * borders.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Reactive.Linq;
using System.Text;
using LorbeLix.Widgets;
using LorbeLix.Instruments;
using LorbeLix.Foundation;
using LorbeLix.Foundation.MemoryMonitoring;
using LorbeLix.Measurements.Base;
using DriveFileWriteForecast = LorbeLix.Measurements.Base.FileWriterMonitor.DriveFileWriteForecast;
using MeasurementFileWriteRateInfo = LorbeLix.Measurements.Base.FileWriterMonitor.MeasurementFileWriteRateInfo;

namespace LorbeLix;

/// <summary>
/// A small UI element that is displayed in the status bar 
/// to show the global system state.
/// </summary>
public partial class StatusControl : UserControl
{
  /// <summary>
  /// Occurs when the overflow count badge is double-clicked.
  /// </summary>
  public event RoutedEventHandler OverflowCountDoubleClick
  {
    // Handlers are stored through the routed-event system, so they may also be attached on an
    // ancestor or in XAML; the event is raised only from the overflow border's double-click
    // handler set up in the constructor.
    add => AddHandler(OverflowCountRoutedEventDoubleClickEvent, value);
    remove => RemoveHandler(OverflowCountRoutedEventDoubleClickEvent, value);
  }

  /// <summary>
  /// Occurs when the log-record badge is clicked.
  /// </summary>
  public event RoutedEventHandler AlarmingLogRecordCountClick
  {
    // Same routed-event plumbing as above; raised on every mouse-down on the log-alarm border,
    // regardless of button or click count.
    add => AddHandler(AlarmingLogRecordCountClickEvent, value);
    remove => RemoveHandler(AlarmingLogRecordCountClickEvent, value);
  }

  /// <summary>
  /// The depedency-property <see cref="StatusControl.SerialNumberProperty"/>.
  /// </summary>
  public static readonly DependencyProperty SerialNumberProperty = DependencyProperty.Register(
    nameof(SerialNumber),
    typeof(string),
    typeof(StatusControl),
    new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnPropertyChanged)
  );

  /// <summary>
  /// The depedency-property <see cref="StatusControl.RealDeviceStateProperty"/>.
  /// </summary>
  public static readonly DependencyProperty RealDeviceStateProperty = DependencyProperty.Register(
    nameof(RealDeviceState),
    typeof(RealDeviceState),
    typeof(StatusControl),
    new FrameworkPropertyMetadata(RealDeviceState.NotFound, FrameworkPropertyMetadataOptions.AffectsRender, OnPropertyChanged)
  );

  /// <summary>
  /// The depedency-property <see cref="StatusControl.VirtualProperty"/>.
  /// </summary>
  public static readonly DependencyProperty VirtualProperty = DependencyProperty.Register(
    nameof(Virtual),
    typeof(bool),
    typeof(StatusControl),
    new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnPropertyChanged)
  );

  /// <summary>
  /// The dependency-property <see cref="StatusControl.BusyProperty"/>.
  /// </summary>
  public static readonly DependencyProperty BusyProperty = DependencyProperty.Register(
    nameof(Busy),
    typeof(bool),
    typeof(StatusControl),
    new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnPropertyChanged)
  );

  /// <summary>
  /// The depedency-property <see cref="StatusControl.SystemMemoryStateProperty"/>.
  /// </summary>
  public static readonly DependencyProperty SystemMemoryStateProperty = DependencyProperty.Register(
    nameof(MemoryState),
    typeof(SystemMemoryState),
    typeof(StatusControl),
    new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnPropertyChanged)
  );

  /// <summary>
  /// The dependency-property <see cref="StatusControl.ActiveMeasurementsCount"/>.
  /// </summary>
  public static readonly DependencyProperty ActiveMeasurementsCountProperty = DependencyProperty.Register(
    nameof(ActiveMeasurementsCount),
    typeof(int),
    typeof(StatusControl),
    new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender, OnPropertyChanged)
  );

  /// <summary>
  /// The depedency-property <see cref="StatusControl.OverflowCount"/>.
  /// </summary>
  public static readonly DependencyProperty OverflowCountProperty = DependencyProperty.Register(
    nameof(OverflowCount),
    typeof(long),
    typeof(StatusControl),
    new FrameworkPropertyMetadata(0L, FrameworkPropertyMetadataOptions.AffectsRender, OnPropertyChanged)
  );

  /// <summary>
  /// The depedency-property <see cref="StatusControl.AlarmingLogRecordCount"/>.
  /// </summary>
  public static readonly DependencyProperty AlarmingLogRecordCountProperty = DependencyProperty.Register(
    nameof(AlarmingLogRecordCount),
    typeof(int),
    typeof(StatusControl),
    new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender, OnPropertyChanged)
  );

  /// <summary>
  /// The depedency-property <see cref="StatusControl.UsesEthernetLink"/>.
  /// </summary>
  public static readonly DependencyProperty UsesEthernetLinkProperty = DependencyProperty.Register(
    nameof(UsesEthernetLink),
    typeof(bool),
    typeof(StatusControl),
    new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnPropertyChanged)
  );

  /// <summary>
  /// The dependency-property <see cref="StatusControl.DiskForecastsProperty"/>.
  /// </summary>
  public static readonly DependencyProperty DiskForecastsProperty = DependencyProperty.Register(
    nameof(DiskForecasts),
    typeof(IReadOnlyList<DriveFileWriteForecast>),
    typeof(StatusControl),
    new FrameworkPropertyMetadata(
      null,
      FrameworkPropertyMetadataOptions.AffectsRender,
      OnPropertyChanged
    )
  );

  /// <summary>
  /// Gets or sets the serial number of the device.
  /// </summary>
  public string? SerialNumber
  {
    // When null and Virtual is false, UpdateState sets no tooltip for the control.
    get => (string?)GetValue(SerialNumberProperty);
    set => SetValue(SerialNumberProperty, value);
  }

  /// <summary>
  /// Gets or sets the state of the real device.
  /// </summary>
  public RealDeviceState RealDeviceState
  {
    // Only FoundAndApplied counts as a found device and only Lost selects the "Connection lost"
    // text when idle; every other state reads as "Not found" unless Virtual is set.
    get => (RealDeviceState)GetValue(RealDeviceStateProperty);
    set => SetValue(RealDeviceStateProperty, value);
  }

  /// <summary>
  /// Gets or sets whether the device is virtual.
  /// </summary>
  public bool Virtual
  {
    // When true the device is treated as found regardless of RealDeviceState, and the tooltip
    // names the virtual device instead of a serial number.
    get => (bool)GetValue(VirtualProperty);
    set => SetValue(VirtualProperty, value);
  }

  /// <summary>
  /// Gets or sets whether the system is busy.
  /// </summary>
  public bool Busy
  {
    // Changes how a missing device is reported: while busy it always shows "Connection lost",
    // while idle only RealDeviceState.Disconnected does.
    get => (bool)GetValue(BusyProperty);
    set => SetValue(BusyProperty, value);
  }

  /// <summary>
  /// Gets or sets the system memory state.
  /// </summary>
  public SystemMemoryState? MemoryState
  {
    // Null hides the low-memory badge the same way a Good status does.
    get => (SystemMemoryState?)GetValue(SystemMemoryStateProperty);
    set => SetValue(SystemMemoryStateProperty, value);
  }

  /// <summary>
  /// Gets or sets the number of running measurements.
  /// </summary>
  public int ActiveMeasurementsCount
  {
    // Shown in the status text only while a device is treated as found.
    get => (int)GetValue(ActiveMeasurementsCountProperty);
    set => SetValue(ActiveMeasurementsCountProperty, value);
  }

  /// <summary>
  /// Gets or sets the number of overflows.
  /// </summary>
  public long OverflowCount
  {
    // Zero hides the overflow badge; any other value shows it with the number.
    get => (long)GetValue(OverflowCountProperty);
    set => SetValue(OverflowCountProperty, value);
  }

  /// <summary>
  /// Gets or sets the number of alarming log records.
  /// </summary>
  public int AlarmingLogRecordCount
  {
    // Zero hides the log-alarm badge; any other value shows it on an attention background.
    get => (int)GetValue(AlarmingLogRecordCountProperty);
    set => SetValue(AlarmingLogRecordCountProperty, value);
  }

  /// <summary>
  /// Gets or sets whether the device is connected via an Ethernet link.
  /// </summary>
  public bool UsesEthernetLink
  {
    get => (bool)GetValue(UsesEthernetLinkProperty);
    set => SetValue(UsesEthernetLinkProperty, value);
  }

  /// <summary>
  /// Gets or sets the disk-write forecasts of the destination drives.
  /// </summary>
  public IReadOnlyList<DriveFileWriteForecast>? DiskForecasts
  {
    // Null or an empty list hides the disk badge entirely.
    get => (IReadOnlyList<DriveFileWriteForecast>?)GetValue(DiskForecastsProperty);
    set => SetValue(DiskForecastsProperty, value);
  }

  /// <summary>
  /// Updates the state of the control when a dependency property changes.
  /// </summary>
  /// <param name="o">The changed object.</param>
  /// <param name="e">The property changed event args.</param>
  private static void OnPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
  {
    ((StatusControl)o).UpdateState();
  }

  /// <summary>
  /// Creates a new status control.
  /// </summary>
  public StatusControl()
  {
    // Must run first: it assigns the named elements that UpdateState writes to.
    InitializeComponent();
    // Brushes are read from ThemeHelper only when UpdateState runs, so a theme switch needs a full
    // refresh to pick up the new colours.
    ThemeSelector.CurrentThemeChanged += (_, _) => UpdateState();

    _overflowBorder.MouseDown += (_, e) =>
    {
      // Only the second click of a sequence raises the event; single clicks and a third click
      // (ClickCount 3) are ignored.
      if (e.ClickCount == 2)
      {
        RaiseEvent(new RoutedEventArgs(OverflowCountRoutedEventDoubleClickEvent));
        // Re-applies the current property values after the handlers have run.
        UpdateState();
      }
    };

    _alarmingLogRecordBorder.MouseDown += (_, _) =>
      RaiseEvent(new RoutedEventArgs(AlarmingLogRecordCountClickEvent));
    // Applies the defaults (device not found, all optional badges hidden) before any property is
    // set, since property callbacks fire only on changes.
    UpdateState();
  }

  /// <summary>
  /// The routed event <see cref="OverflowCountRoutedEventDoubleClickEvent"/>.
  /// </summary>
  public static readonly RoutedEvent OverflowCountRoutedEventDoubleClickEvent = EventManager.RegisterRoutedEvent(
    nameof(OverflowCountDoubleClick),
    RoutingStrategy.Bubble,
    typeof(RoutedEventHandler),
    typeof(StatusControl)
  );

  /// <summary>
  /// The routed event <see cref="AlarmingLogRecordCountClickEvent"/>.
  /// </summary>
  public static readonly RoutedEvent AlarmingLogRecordCountClickEvent = EventManager.RegisterRoutedEvent(
    nameof(AlarmingLogRecordCountClick),
    RoutingStrategy.Bubble,
    typeof(RoutedEventHandler),
    typeof(StatusControl)
  );

  /// <summary>
  /// Updates the state of the control.
  /// </summary>
  private void UpdateState()
  {
    // Describe the state of the device
    bool isDeviceFound = RealDeviceState == RealDeviceState.Connected || Virtual;
    // Assigned in every branch below; the remaining values start with the defaults used when a
    // found device is idle.
    string statusText;
    Brush statusTextColor = ThemeHelper.PrimaryForeground;
    Brush statusBackground = ThemeHelper.PrimaryDisabledForeground;
    Visibility statusBulletVisibility = Visibility.Visible;
    Brush statusBulletFill = ThemeHelper.PrimaryAccentForeground;

    // Example: Virtual true, Busy false and 2 active measurements gives "Measurements running: 2"
    // with the accent bullet visible; the same with Busy true hides the bullet instead.
    if (Busy)
    {
      if (isDeviceFound)
      {
        statusText = $"Measurements running: {ActiveMeasurementsCount}";
        statusBulletVisibility = Visibility.Collapsed;
      }
      else
      {
        // Busy without a found device means the hardware vanished mid-run, so the bullet stays
        // visible but turns to the attention colour along with the background.
        statusText = "Connection lost";
        statusBackground = ThemeHelper.AttentionAccentForeground;
        statusBulletFill = ThemeHelper.AttentionAccentForeground;
      }
    }
    else if (isDeviceFound)
    {
      statusText = $"Measurements running: {ActiveMeasurementsCount}";
    }
    else if (RealDeviceState == RealDeviceState.Disconnected)
    {
      // Idle and lost: attention background, but no bullet.
      statusText = "Connection lost";
      statusBackground = ThemeHelper.AttentionAccentForeground;
      statusBulletVisibility = Visibility.Collapsed;
    }
    else
    {
      statusText = "Not found";
      statusBulletVisibility = Visibility.Collapsed;
    }

    // Virtual takes priority over a serial number; with neither, the label is null and the control
    // shows no tooltip.
    string? serialNumberLabel = Virtual ?
      "Time Tagger Virtual"
      : SerialNumber != null ?
        "Time Tagger S/N " + SerialNumber :
        null;

    // Apply state to controls
    _statusTextLabel.Content = statusText;
    _statusTextLabel.Foreground = statusTextColor;
    _statusBorder.Background = statusBackground;
    _statusBullet.Visibility = statusBulletVisibility;
    _statusBullet.Fill = statusBulletFill;

    // Overflow count badge
    if (OverflowCount == 0)
    {
      // Content is cleared along with hiding so a stale count is not kept in the collapsed label.
      _overflowBorder.Visibility = Visibility.Collapsed;
      _overflowTextLabel.Content = "";
    }
    else
    {
      _overflowBorder.Visibility = Visibility.Visible;
      _overflowTextLabel.Content = $"Overflows: {OverflowCount}";
    }

    // Alarming log-record count badge
    if (AlarmingLogRecordCount == 0)
    {
      _alarmingLogRecordBorder.Visibility = Visibility.Collapsed;
      _alarmingLogRecordTextLabel.Content = "";
    }
    else
    {
      // The attention background is set whenever the badge is shown, so it follows theme changes.
      _alarmingLogRecordBorder.Background = ThemeHelper.AttentionAccentForeground;
      _alarmingLogRecordBorder.Visibility = Visibility.Visible;
      _alarmingLogRecordTextLabel.Content = $"Log alarms: {AlarmingLogRecordCount}";
    }

    // Only visibility changes here; the label text is fixed in the XAML.
    _ethernetLinkBorder.Visibility = UsesEthernetLink ? Visibility.Visible : Visibility.Collapsed;
    // Memory and disk badges depend only on their own properties, so they are refreshed by
    // separate helpers on every update.
    UpdateMemoryWarning();
    UpdateDiskForecastBadge();
    // Set last, once the status elements have been updated.
    ToolTip = serialNumberLabel;
  }

  /// <summary>
  /// Updates the disk-forecast badge. The badge shows the shortest time until the "disk full"
  /// for all destination drives of the current measurements. It is hidden if no measurements
  /// are currently writing to disk.
  /// </summary>
  private void UpdateDiskForecastBadge()
  {
    // Returns before building a tooltip, so the label and tooltip from the last visible state stay
    // in place while the badge is collapsed.
    if (DiskForecasts == null || DiskForecasts.Count == 0)
    {
      _diskForecastBorder.Visibility = Visibility.Collapsed;
      return;
    }

    // The badge speaks from the user perspective.
    // If there is multiple destination files there are multiple forecasts and we need to select
    // the one which is the closest end. This tells us how long we can acces the time tag data
    // until it is no longer on disk.
    StringBuilder tooltip = new();
    // Forecasts whose TimeUntilFull is null are treated as unlimited and only take part in the
    // data-rate fallback and the tooltip.
    DriveFileWriteForecast[] limitedForecasts = [.. DiskForecasts.Where(d => d.TimeUntilFull is not null)];
    // There is at least one limiting drive.
    if (limitedForecasts.Length > 0)
    {
      // Example: drive C full in 3 h and drive D in 45 min gives a label built from 45 min, the
      // drive that runs out first.
      TimeSpan minimumTimeUntilFull = limitedForecasts.Select(d => d.TimeUntilFull!.Value).Min();
      _diskForecastLabel.Content = "Disk full in: " + minimumTimeUntilFull.ToCompactString();
      tooltip.AppendLine("The estimated remaining time until the disk is full due to time tag saving.");
      // A warning on any limited drive colours the badge, even if it is not the drive with the
      // shortest time.
      bool anyWarning = limitedForecasts.Any(d => d.IsWarning);
      _diskForecastBorder.Background = anyWarning
        ? ThemeHelper.WarningForeground
        : ThemeHelper.PrimaryDisabledForeground;
    }
    // There are only unlimited drives. This only means that Windows cannot provide the information.
    else
    {
      const string numberFormat = "F1";
      // Sums the rate of every measurement on every drive; example: 1.5e6 and 0.5e6 B/s give 2e6,
      // formatted with one decimal by ToMetricString before "B/s" is appended.
      double overallDataRateInBytesPerSecond = DiskForecasts
        .SelectMany(d => d.WriteRates)
        .Sum(w => w.BytesPerSecond);
      // Overall data rate
      _diskForecastLabel.Content = "Time tag data rate: " + overallDataRateInBytesPerSecond.ToMetricString(numberFormat) + "B/s";
      tooltip.AppendLine("The current total data rate for time tag saving.");
      _diskForecastBorder.Background = ThemeHelper.PrimaryDisabledForeground;
    }

    // Display drive specific details if the measurements are on different drives.
    bool multipleDriveMode = DiskForecasts.Count > 1;
    // With a single drive its time until full already appears in the label, so the per-drive time
    // line is written only when more than one drive is listed.
    foreach (DriveFileWriteForecast forecast in DiskForecasts)
    {
      tooltip.AppendLine($"Drive {forecast.DriveRoot}");
      // A null AvailableFreeBytes gets an explanatory line instead of a number.
      string freeSpaceDescription = forecast.AvailableFreeBytes is { } free
        ? "  Free space: " + ((double)free).ToMetricString("F1") + "B"
        : "  Free space: disk space cannot be determined";
      tooltip.AppendLine(freeSpaceDescription);
      if (forecast.TimeUntilFull is { } timeUntilFull && multipleDriveMode)
      {
        tooltip.AppendLine($"  Time until full: {timeUntilFull.ToCompactString()}");
      }
      foreach (MeasurementFileWriteRateInfo writeRate in forecast.WriteRates)
      {
        tooltip.AppendLine($"  {writeRate.MeasurementName}: Data rate {writeRate.BytesPerSecond.ToMetricString("F1")}B/s");
      }
    }

    // TrimEnd drops the line break left by the final AppendLine.
    _diskForecastBorder.ToolTip = tooltip.ToString().TrimEnd();
    _diskForecastBorder.Visibility = Visibility.Visible;
  }

  /// <summary>
  /// Updates the visibility and the tooltip of the <see cref="_outOfMemoryBorder"/>-element
  /// accordingly to <see cref="MemoryState"/>.
  /// </summary>
  private void UpdateMemoryWarning()
  {
    // Both hiding conditions also clear the tooltip, so a stale usage text is not left on the
    // collapsed border.
    if (MemoryState is null || MemoryState.Status == SystemMemoryStatus.Normal)
    {
      _outOfMemoryBorder.Visibility = Visibility.Collapsed;
      _outOfMemoryBorder.ToolTip = null;
    }
    else if (MemoryState.Status == SystemMemoryStatus.Critical)
    {
      // Percent is printed without decimals and the GB values with one decimal, e.g. "83% (13.3 GB
      // of 16.0 GB)".
      _outOfMemoryBorder.ToolTip = $"Current system memory usage: {MemoryState.UsedMemoryPercent:F0}% " +
        $"({MemoryState.UsedMemoryGb:F1} GB of {MemoryState.TotalMemoryGb:F1} GB). " +
        "Please close other applications.";
      _outOfMemoryBorder.Visibility = Visibility.Visible;
    }
  }
}
