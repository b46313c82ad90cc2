/*
 * Applies the small, medium or large font mode (0, 1, 2) to every text element in the live visual
 * trees. Each element's own font size is remembered the first time it is seen, so switching modes
 * scales from that size and never compounds.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WinIsland.Infrastructure;

public static class UiFontSize
{
    private static readonly ConditionalWeakTable<DependencyObject, StrongBox<double>> BaseSizes = new();
    private static double _scale = 1.0;

    /// <summary>Scales every element that loads from now on, such as pane content built later.</summary>
    public static void Initialize()
    {
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Apply((DependencyObject)sender)));
    }

    public static void ApplyMode(int mode)
    {
        _scale = mode switch { 0 => 0.9, 2 => 1.15, _ => 1.0 };
        ApplyAll();
    }

    public static void ApplyAll()
    {
        if (Application.Current is null) return;
        foreach (Window window in Application.Current.Windows)
            Apply(window);
    }

    private static void Apply(DependencyObject root)
    {
        Scale(root);
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            Apply(VisualTreeHelper.GetChild(root, i));
    }

    private static void Scale(DependencyObject element)
    {
        var property = element switch
        {
            TextBlock => TextBlock.FontSizeProperty,
            Control => Control.FontSizeProperty,
            _ => null,
        };
        if (property is null) return;
        var box = BaseSizes.GetValue(element, e => new StrongBox<double>((double)e.GetValue(property)));
        var size = box.Value * _scale;
        if (!size.Equals((double)element.GetValue(property))) element.SetValue(property, size);
    }
}
