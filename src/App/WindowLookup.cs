using System.Windows;
using System.Windows.Media;

namespace App;

/// <summary>
/// Finds the tool control loaded inside the owner window, so a dialog can centre itself on one
/// of its elements. Null when the owner is missing or holds no such control.
/// </summary>
public static class WindowLookup
{
    public static T? FindInOwner<T>(this Window window, Window owner) where T : DependencyObject
    {
        return owner == null ? null : Find<T>(owner);
    }

    private static T? Find<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is T found) return found;
            T? inner = Find<T>(child);
            if (inner != null) return inner;
        }
        return null;
    }
}
