using System.Windows;

namespace BranoMex;

/// <summary>
/// Switches between the Light and Dark themes: each is a resource dictionary (Themes/Light.xaml,
/// Themes/Dark.xaml) with the brushes the windows look up by key, merged into the application's
/// resources. DynamicResource and SetResourceReference lookups follow the switch at once.
/// </summary>
public static class ThemeManager
{
    /// <summary>The dictionary merged by the last Apply, removed by the next.</summary>
    private static ResourceDictionary? _current;

    /// <summary>Applies "Light" or "Dark" (the theme box's tags); any other value gives Light.</summary>
    public static void Apply(string theme)
    {
        string name = theme == "Dark" ? "Dark" : "Light";
        var dictionary = new ResourceDictionary
        {
            Source = new Uri($"/BranoMex;component/Themes/{name}.xaml", UriKind.Relative),
        };
        var merged = Application.Current.Resources.MergedDictionaries;
        if (_current != null)
        {
            merged.Remove(_current);
        }
        merged.Add(dictionary);
        _current = dictionary;
    }
}
