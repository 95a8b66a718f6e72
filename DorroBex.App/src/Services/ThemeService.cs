using System.Windows;

namespace DorroBex.App.Services;

/// <summary>
/// Swaps one of the two theme dictionaries (src/Themes) in the application resources; the views
/// take their brushes from it as dynamic resources.
/// </summary>
public static class ThemeService
{
    private static ResourceDictionary? _theme;

    /// <summary>"Light" or "Dark".</summary>
    public static string Current { get; private set; } = "Light";

    public static event Action? ThemeChanged;

    public static void Initialize() => Apply("Light");

    public static void Toggle()
    {
        Apply(Current == "Light" ? "Dark" : "Light");
        ThemeChanged?.Invoke();
    }

    private static void Apply(string theme)
    {
        var merged = Application.Current.Resources.MergedDictionaries;
        if (_theme is not null) merged.Remove(_theme);
        _theme = new ResourceDictionary
        {
            Source = new Uri($"/DorroBex.App;component/src/Themes/{theme}.xaml", UriKind.Relative)
        };
        merged.Add(_theme);
        Current = theme;
    }
}
