/*
 * Switches the application between two Syncfusion themes and announces the change. ApplyTheme
 * replaces the application's merged resource dictionaries with the chosen theme's dictionary and
 * skins the main window. It then records the theme, which raises CurrentThemeChanged.
 * ApplyCurrentTheme skins extra windows with whichever theme was last recorded.
 */
using Syncfusion.SfSkinManager;
using Syncfusion.Themes.FluentLight.WPF;
using Syncfusion.Themes.MaterialDark.WPF;
using System.Windows;
using System.Windows.Media;

namespace LorbeLix.Widgets;

public enum Theme {
    FluentLight,
    MaterialDark,
}

public static class ThemeSelector
{
    public static event EventHandler? CurrentThemeChanged;

    /// <summary>
    /// Holds one Syncfusion theme object per enum value, named by the enum's text, the same name
    /// under which RegisterThemeSettings stores settings.
    /// </summary>
    private static readonly Dictionary<Theme, Syncfusion.SfSkinManager.Theme> _sfThemes = new();

    public static Theme CurrentTheme {
        get => _currentTheme;
        private set {
            // Raised only on a real change; the initial value is MaterialDark, so a first
            // ApplyTheme with MaterialDark raises no event.
            if (_currentTheme == value) return;
            _currentTheme = value;
            CurrentThemeChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    static Theme _currentTheme = Theme.MaterialDark;

    static Syncfusion.SfSkinManager.Theme GetSfTheme(Theme theme){
        if (!_sfThemes.ContainsKey(theme))
            _sfThemes.Add(theme, new(theme.ToString()));
        return _sfThemes[theme];
    }

    public static void RegisterThemeSettings()
    {
        var defaultfont = new FontFamily("Non-existing font to fall back to Segoe UI");

        var fluentlightsettings = new FluentLightThemeSettings()
        {
            PrimaryBackground = ThemeHelper.PrimaryAccentForeground,
            FontFamily = defaultfont,
        };
        SfSkinManager.RegisterThemeSettings(Theme.FluentLight.ToString(), fluentlightsettings);

        var materialdarksettings = new MaterialDarkThemeSettings()
        {
            PrimaryBackground = ThemeHelper.PrimaryAccentForeground,
            FontFamily = defaultfont,
        };
        SfSkinManager.RegisterThemeSettings(Theme.MaterialDark.ToString(), materialdarksettings);
    }

    public static void ApplyTheme(Theme theme)
    {
        // Clearing removes every merged dictionary, not just the previous theme's, so afterwards
        // the merged dictionaries hold only the new theme's resources.
        Application.Current.Resources.MergedDictionaries.Clear();
        SkinManagerHelper.SetShowAcrylicBackground(Application.Current.MainWindow, true);
        SfSkinManager.SetTheme(Application.Current.MainWindow, GetSfTheme(theme));

        Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri($"/LorbeLix;component/Resources/{theme}Theme.xaml", UriKind.RelativeOrAbsolute)
        });

        // Set last so change handlers already see the new resources.
        CurrentTheme = theme;
    }

    /// <summary>
    /// Apply the currently loaded theme to a standalone window.
    /// </summary>
    public static void ApplyCurrentTheme(Window window)
    {
        window.UseLayoutRounding = true;
        SfSkinManager.SetTheme(window, GetSfTheme(CurrentTheme));
    }
}
