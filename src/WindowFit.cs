/*
 * Caps a window's minimum, explicit and maximum height, and its minimum and explicit width, at a
 * fraction of the primary display's work area.
 */
using System.Windows;

namespace DiskCleaner;

/// <summary>Keeps a window's size within the screen's work area.</summary>
public static class WindowFit
{
    public static void ToWorkArea(Window w, double fraction = 0.94)
    {
        var wa = SystemParameters.WorkArea;
        // With the default 0.94 and a 1920 by 1040 work area, the caps are 1804.8 by 977.6.
        double maxWidth = wa.Width * fraction, maxHeight = wa.Height * fraction;
        if (w.MinWidth > maxWidth) w.MinWidth = maxWidth;
        if (w.MinHeight > maxHeight) w.MinHeight = maxHeight;
        // A NaN Width or Height means the size is automatic, and that is left alone.
        if (!double.IsNaN(w.Width) && w.Width > maxWidth) w.Width = maxWidth;
        if (!double.IsNaN(w.Height) && w.Height > maxHeight) w.Height = maxHeight;
        if (w.MaxHeight > maxHeight) w.MaxHeight = maxHeight;
    }
}
