/*
 * Stores three brushes on any element as attached properties, Hover, Pressed and Edge, each with
 * the static Get and Set pair that WPF needs before XAML can use an attached property.
 */
using System.Windows;
using System.Windows.Media;

namespace DiskCleaner;

/// <summary>
/// A button's own colours, as attached properties.
/// </summary>
public static class ButtonLook
{
    /// <summary>
    /// No default value or metadata is registered, so an element that never sets one of these
    /// properties gets null back from its getter.
    /// </summary>
    public static readonly DependencyProperty HoverProperty =
        DependencyProperty.RegisterAttached("Hover", typeof(Brush), typeof(ButtonLook));
    public static readonly DependencyProperty PressedProperty =
        DependencyProperty.RegisterAttached("Pressed", typeof(Brush), typeof(ButtonLook));
    public static readonly DependencyProperty EdgeProperty =
        DependencyProperty.RegisterAttached("Edge", typeof(Brush), typeof(ButtonLook));

    public static Brush GetHover(DependencyObject d) => (Brush)d.GetValue(HoverProperty);
    public static void SetHover(DependencyObject d, Brush value) => d.SetValue(HoverProperty, value);
    public static Brush GetPressed(DependencyObject d) => (Brush)d.GetValue(PressedProperty);
    public static void SetPressed(DependencyObject d, Brush value) => d.SetValue(PressedProperty, value);
    public static Brush GetEdge(DependencyObject d) => (Brush)d.GetValue(EdgeProperty);
    public static void SetEdge(DependencyObject d, Brush value) => d.SetValue(EdgeProperty, value);
}
