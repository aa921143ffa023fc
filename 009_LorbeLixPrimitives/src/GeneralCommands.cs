/*
 * Declares application-wide routed UI commands for menus, such as documentation, settings,
 * support, about, upgrade and measurement import. Each is created once in the static constructor
 * with display text, a command name and an owner type. The instances are shared statics, so any
 * command binding that names one responds wherever that command is raised.
 */
using System.Windows.Input;

namespace LorbeLix.Primitives;

#nullable disable annotations

public static class GeneralCommands {
    public static RoutedUICommand OpenOnlineDocumentation { get; }

    public static RoutedUICommand OpenDocumentation { get; }

    public static RoutedUICommand OpenExamplesFolder { get; }

    public static RoutedUICommand ApplicationSettings { get; }

    public static RoutedUICommand OpenCreatorWizard { get; }

    public static RoutedUICommand ContactSupport { get; }

    public static RoutedUICommand About { get; }

    public static RoutedUICommand Upgrade { get; }

    public static RoutedUICommand LoadMeasurements { get; }

    static GeneralCommands() {
        OpenOnlineDocumentation = new RoutedUICommand(
            "Open online documentation", nameof(OpenOnlineDocumentation), typeof(GeneralCommands)
        );
        OpenDocumentation = new RoutedUICommand(
            "Open documentation", nameof(OpenDocumentation), typeof(GeneralCommands)
        );
        OpenExamplesFolder = new RoutedUICommand(
            "Open programming examples", nameof(OpenExamplesFolder), typeof(GeneralCommands)
        );
        ApplicationSettings = new RoutedUICommand(
            "Application settings...", nameof(ApplicationSettings), typeof(GeneralCommands)
        );
        // Unlike its siblings, this command is registered with DockingCommands as owner type and
        // the name 'CreatorWizard'. Its F2 gesture is attached to the command itself rather than
        // through a separate input binding.
        OpenCreatorWizard = new RoutedUICommand(
            "Open Creator (F2)", "CreatorWizard", typeof(DockingCommands),
            [new KeyGesture(Key.F2)]
        );
        ContactSupport = new RoutedUICommand(
            "Contact support", nameof(ContactSupport), typeof(GeneralCommands)
        );
        About = new RoutedUICommand(
            "About", nameof(About), typeof(GeneralCommands)
        );
        Upgrade = new RoutedUICommand(
            "Upgrade", nameof(Upgrade), typeof(GeneralCommands)
        );
        // The property is called LoadMeasurements, but the command name is 'ImportMeasurements',
        // which matches its display text.
        LoadMeasurements = new RoutedUICommand(
            "Import measurements", "ImportMeasurements", typeof(GeneralCommands)
        );
    }
}
