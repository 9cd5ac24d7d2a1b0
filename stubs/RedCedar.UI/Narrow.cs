// Stands in for the maker's shared library (not available): switches a window between its wide
// and narrow layouts as its width crosses a threshold.
using Avalonia.Controls;

namespace RedCedar.UI;

public static class Narrow
{
    /// <summary>
    /// Calls <paramref name="narrow"/> now and whenever the window's width crosses
    /// <paramref name="threshold"/>, and keeps the style class "narrow" on the window while it is
    /// narrower, so styles can follow without code.
    /// </summary>
    public static void Watch(Window window, double threshold, Action<bool> narrow)
    {
        bool? last = null;
        void Update(double width)
        {
            var now = width < threshold;
            // Only a crossing calls back; resizing within one side would rebuild layouts for nothing.
            if (now == last) return;
            last = now;
            window.Classes.Set("narrow", now);
            narrow(now);
        }
        // Before the window is shown its size is the declared Width, if any.
        Update(double.IsNaN(window.Width) ? window.ClientSize.Width : window.Width);
        window.SizeChanged += (_, e) => Update(e.NewSize.Width);
    }
}
