/*
 * Shares one pre-order visual-tree search between two behaviour classes, whose private
 * FindVisualChild methods just forward to it.
 */
using System.Windows;
using System.Windows.Media;

namespace GarnoNor.WPF.Controls;

internal static class VisualTree
{
    /// <summary>
    /// The first descendant of the given type, depth first, or null.
    /// </summary>
    public static T? FindVisualChild<T>(DependencyObject root) where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            // Each child is tested before its subtree, and the subtree before the next sibling, so
            // a match deep under child 0 wins over child 1 itself.
            if (child is T match) return match;
            if (FindVisualChild<T>(child) is { } nested) return nested;
        }

        return null;
    }
}

public static partial class RichTextBehavior
{
    private static T? FindVisualChild<T>(DependencyObject root) where T : DependencyObject => VisualTree.FindVisualChild<T>(root);
}

public static partial class SmoothScrollBehavior
{
    private static T? FindVisualChild<T>(DependencyObject root) where T : DependencyObject => VisualTree.FindVisualChild<T>(root);
}
