// Stand-in for Syncfusion's skin manager and theme settings (stubs/Syncfusion), written from the
// program's calls. Plain: themes and settings are held by name and attached to elements as values;
// no styles are loaded or applied.
using System.Windows;
using System.Windows.Media;

namespace Syncfusion.SfSkinManager
{
    /// <summary>A theme, known only by its name.</summary>
    public class Theme
    {
        public Theme(string themeName) => ThemeName = themeName;

        public string ThemeName { get; set; }
    }

    /// <summary>Settings registered for a theme name.</summary>
    public interface IThemeSetting
    {
    }

    public static class SfSkinManager
    {
        private static readonly Dictionary<string, IThemeSetting> _themeSettings = new();

        public static readonly DependencyProperty ThemeProperty = DependencyProperty.RegisterAttached(
            "Theme", typeof(Theme), typeof(SfSkinManager), new PropertyMetadata(null));

        /// <summary>Held only; the stand-in applies no styles.</summary>
        public static bool ApplyStylesOnApplication { get; set; }

        /// <summary>Keeps the settings under the theme name (a second call replaces them).</summary>
        public static void RegisterThemeSettings(string themeName, IThemeSetting themeSetting)
        {
            lock (_themeSettings)
                _themeSettings[themeName] = themeSetting;
        }

        /// <summary>Records the theme on the element. A null element (no main window yet) is ignored.</summary>
        public static void SetTheme(DependencyObject obj, Theme theme) => obj?.SetValue(ThemeProperty, theme);

        public static Theme? GetTheme(DependencyObject obj) => (Theme?)obj.GetValue(ThemeProperty);
    }

    public static class SkinManagerHelper
    {
        public static readonly DependencyProperty ShowAcrylicBackgroundProperty = DependencyProperty.RegisterAttached(
            "ShowAcrylicBackground", typeof(bool), typeof(SkinManagerHelper), new PropertyMetadata(false));

        /// <summary>Records the flag on the element. A null element (no main window yet) is ignored.</summary>
        public static void SetShowAcrylicBackground(DependencyObject obj, bool value) =>
            obj?.SetValue(ShowAcrylicBackgroundProperty, value);

        public static bool GetShowAcrylicBackground(DependencyObject obj) =>
            (bool)obj.GetValue(ShowAcrylicBackgroundProperty);
    }
}

namespace Syncfusion.Themes.FluentLight.WPF
{
    public class FluentLightThemeSettings : Syncfusion.SfSkinManager.IThemeSetting
    {
        public Brush? PrimaryBackground { get; set; }

        public FontFamily? FontFamily { get; set; }
    }
}

namespace Syncfusion.Themes.MaterialDark.WPF
{
    public class MaterialDarkThemeSettings : Syncfusion.SfSkinManager.IThemeSetting
    {
        public Brush? PrimaryBackground { get; set; }

        public FontFamily? FontFamily { get; set; }
    }
}
