/*
 * Lists the attached displays through WinForms Screen in a fixed order and maps an index in that
 * order to bounds or a device name. GetAll sorts by left edge, then top edge, and numbers from 0.
 * For example, a display at X = -1920 gets index 0 ahead of one at X = 0, even when the second is
 * primary. GetBounds and GetDeviceName re-run GetAll on every call and fall back to the primary
 * screen for negative or too-large indices.
 */
namespace BranoMex.Services.Capture;

public static class MonitorEnumerator
{
    public sealed record MonitorInfo(int Index, System.Drawing.Rectangle Bounds, bool IsPrimary, string DeviceName);

    public static MonitorInfo[] GetAll()
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        if (screens.Length == 0)
        {
            // When no screens are reported, one 1920x1080 primary entry at the origin is returned.
            // GetAll is therefore never empty, and all[0] in GetBounds always has an element.
            return new[] { new MonitorInfo(0, new System.Drawing.Rectangle(0, 0, 1920, 1080), true, @"\\.\DISPLAY1") };
        }
        return screens.OrderBy(s => s.Bounds.X).ThenBy(s => s.Bounds.Y)
            .Select((s, i) => new MonitorInfo(i, s.Bounds, s.Primary, s.DeviceName))
            .ToArray();
    }

    public static System.Drawing.Rectangle GetBounds(int index)
    {
        if (index < 0)
        {
            return System.Windows.Forms.Screen.PrimaryScreen?.Bounds ?? new System.Drawing.Rectangle(0, 0, 1920, 1080);
        }
        var all = GetAll();
        if (index >= all.Length)
        {
            return System.Windows.Forms.Screen.PrimaryScreen?.Bounds ?? all[0].Bounds;
        }
        return all[index].Bounds;
    }

    public static string? GetDeviceName(int index)
    {
        if (index < 0)
        {
            return System.Windows.Forms.Screen.PrimaryScreen?.DeviceName;
        }
        var all = GetAll();
        if (index >= all.Length)
        {
            return System.Windows.Forms.Screen.PrimaryScreen?.DeviceName;
        }
        return all[index].DeviceName;
    }
}
