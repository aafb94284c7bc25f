using System.Windows;
using System.Windows.Media;

namespace ELDALIA.LORDEBEX.Help.Wpf.UI.Theming;

/// <summary>
/// Applies the dialogs' one light theme to a window; its controls inherit the foreground.
/// </summary>
public static class ThemeManager
{
    private static readonly Brush WindowBackground = Freeze(new SolidColorBrush(Color.FromRgb(0xF9, 0xFA, 0xFB)));
    private static readonly Brush WindowForeground = Freeze(new SolidColorBrush(Color.FromRgb(0x11, 0x18, 0x27)));

    public static void ApplyTheme(Window window)
    {
        window.Background = WindowBackground;
        window.Foreground = WindowForeground;
    }

    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
