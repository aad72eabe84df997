/*
 * Attached behavior that replaces a ScrollViewer's wheel scrolling with an eased animation and
 * sends wheel input to nested scrollable viewers first. Enabling it hooks the click, wheel and
 * scroll-change events. The wheel handler animates a hidden AnimatedOffset property toward an
 * accumulated TargetOffset, and that property's change callback moves the real offset. A nested
 * viewer chosen by a click, or by RegisterNestedScrollViewer and ActivateNestedScrollViewer, is
 * stored on the owner and scrolled directly; otherwise a nested viewer under the pointer that can
 * still move is left to take the wheel itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GarnoNor.WPF.Controls
{
    public static partial class SmoothScrollBehavior
    {
        /// <summary>
        /// Takes effect only on a ScrollViewer; the change callback ignores other elements.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool),
                typeof(SmoothScrollBehavior),
                new PropertyMetadata(false, OnIsEnabledChanged));

        private static readonly DependencyProperty AnimatedOffsetProperty =
            DependencyProperty.RegisterAttached(
                "AnimatedOffset",
                typeof(double),
                typeof(SmoothScrollBehavior),
                new PropertyMetadata(0d, OnAnimatedOffsetChanged));

        /// <summary>
        /// Where the wheel animation is heading, so quick notches add up instead of each starting
        /// from a half-scrolled offset.
        /// </summary>
        private static readonly DependencyProperty TargetOffsetProperty =
            DependencyProperty.RegisterAttached(
                "TargetOffset",
                typeof(double),
                typeof(SmoothScrollBehavior),
                new PropertyMetadata(0d));

        /// <summary>
        /// The nested viewer last chosen by a click. Wheel input goes to it while it is still
        /// inside the owner and can move in the wheel's direction.
        /// </summary>
        private static readonly DependencyProperty ActiveNestedScrollViewerProperty =
            DependencyProperty.RegisterAttached(
                "ActiveNestedScrollViewer",
                typeof(ScrollViewer),
                typeof(SmoothScrollBehavior));

        public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);
        public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

        public static void RegisterNestedScrollViewer(ScrollViewer nested)
        {
            // Removing first keeps a single subscription when the same viewer is registered
            // repeatedly.
            nested.PreviewMouseLeftButtonDown -= OnNestedPreviewMouseLeftButtonDown;
            nested.PreviewMouseLeftButtonDown += OnNestedPreviewMouseLeftButtonDown;
        }

        public static void ActivateNestedScrollViewer(ScrollViewer nested)
        {
            // Picks the nearest ancestor with IsEnabled set; without one the call does nothing.
            var owner = FindParentSmoothScrollViewer(nested);
            if (owner != null)
            {
                SetActiveNestedScrollViewer(owner, nested);
            }
        }

        private static double GetAnimatedOffset(DependencyObject element) => (double)element.GetValue(AnimatedOffsetProperty);
        private static void SetAnimatedOffset(DependencyObject element, double value) => element.SetValue(AnimatedOffsetProperty, value);

        private static double GetTargetOffset(DependencyObject element) => (double)element.GetValue(TargetOffsetProperty);
        private static void SetTargetOffset(DependencyObject element, double value) => element.SetValue(TargetOffsetProperty, value);

        private static ScrollViewer? GetActiveNestedScrollViewer(DependencyObject element) => (ScrollViewer?)element.GetValue(ActiveNestedScrollViewerProperty);
        private static void SetActiveNestedScrollViewer(DependencyObject element, ScrollViewer? value) => element.SetValue(ActiveNestedScrollViewerProperty, value);

        private static void OnIsEnabledChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            if (dependencyObject is not ScrollViewer scrollViewer)
            {
                return;
            }

            // The callback runs only when the value actually changes, so setting true again does
            // not add the handlers twice.
            if ((bool)args.NewValue)
            {
                scrollViewer.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
                scrollViewer.PreviewMouseWheel += OnPreviewMouseWheel;
                scrollViewer.ScrollChanged += OnScrollChanged;
                // Seeds both offsets from the current position so the first notch starts where the
                // viewer already is.
                SetAnimatedOffset(scrollViewer, scrollViewer.VerticalOffset);
                SetTargetOffset(scrollViewer, scrollViewer.VerticalOffset);
            }
            else
            {
                scrollViewer.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
                scrollViewer.PreviewMouseWheel -= OnPreviewMouseWheel;
                scrollViewer.ScrollChanged -= OnScrollChanged;
                SetActiveNestedScrollViewer(scrollViewer, null);
            }
        }

        private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
        {
            if (sender is not ScrollViewer owner)
            {
                return;
            }

            // Preview events tunnel from the root, so this runs before a registered nested
            // viewer's own handler, which may then replace the choice. A click with no scrollable
            // viewer at or under the pointer stores null and clears the previous choice.
            var source = args.OriginalSource as DependencyObject;
            var nested = FindNestedScrollViewerFromSource(source, owner) ?? FindMouseOverNestedScrollViewer(owner, owner);
            SetActiveNestedScrollViewer(owner, nested);
        }

        private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs args)
        {
            // Returns unhandled when the owner has nothing to scroll, so nested viewers then take
            // the wheel natively and the active nested viewer is not consulted.
            if (sender is not ScrollViewer scrollViewer || scrollViewer.ScrollableHeight <= 0)
            {
                return;
            }

            if (TryScrollActiveNestedScrollViewer(scrollViewer, args.OriginalSource as DependencyObject, args.Delta))
            {
                args.Handled = true;
                return;
            }

            // Leaving the event unhandled lets the hovered nested viewer scroll itself; once it
            // reaches its edge in that direction, the owner takes over.
            if (ShouldDeferToNestedScrollViewer(scrollViewer, args.Delta))
            {
                return;
            }

            var currentTarget = GetTargetOffset(scrollViewer);
            // A target more than 180 px from the real offset is treated as stale, so the step
            // restarts from where the viewer actually is.
            if (Math.Abs(currentTarget - scrollViewer.VerticalOffset) > 180)
            {
                currentTarget = scrollViewer.VerticalOffset;
            }

            // One notch is usually a Delta of 120, so each notch moves 86.4 px, and a positive
            // delta scrolls up. From offset 500, two quick downward notches give 586.4 and then
            // 672.8, clamped to 0..ScrollableHeight.
            var target = Math.Clamp(currentTarget - args.Delta * 0.72, 0, scrollViewer.ScrollableHeight);
            SetTargetOffset(scrollViewer, target);

            var animation = new DoubleAnimation
            {
                To = target,
                Duration = TimeSpan.FromMilliseconds(210),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            };

            // Compose takes the running animation's output as the new animation's starting value,
            // so a second notch continues smoothly rather than jumping. Handled stops the viewer's
            // own wheel step.
            scrollViewer.BeginAnimation(AnimatedOffsetProperty, animation, HandoffBehavior.Compose);
            args.Handled = true;
        }

        private static void OnScrollChanged(object sender, ScrollChangedEventArgs args)
        {
            // Ignores horizontal scrolling and extent or viewport changes that leave the vertical
            // offset in place.
            if (sender is not ScrollViewer scrollViewer || Math.Abs(args.VerticalChange) <= 0.01)
            {
                return;
            }

            // Resyncs after every change the animation did not make (keyboard, scrollbar drag,
            // content resize), wherever the pointer is. The animation's own changes land on its
            // current value and leave the stored offsets alone.
            if (Math.Abs(scrollViewer.VerticalOffset - GetAnimatedOffset(scrollViewer)) > 0.5)
            {
                SetAnimatedOffset(scrollViewer, scrollViewer.VerticalOffset);
                // A held animation overrides the local value; dropping it lets the next notch start
                // from the real offset instead of snapping back.
                scrollViewer.BeginAnimation(AnimatedOffsetProperty, null);
                // Without this, a stale target within 180 px would be reused. For example, after a
                // drag from 600 to 450, the next notch would start at 600.
                SetTargetOffset(scrollViewer, scrollViewer.VerticalOffset);
            }
        }

        private static void OnAnimatedOffsetChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            if (dependencyObject is ScrollViewer scrollViewer)
            {
                // Each animation tick lands here and moves the real offset.
                scrollViewer.ScrollToVerticalOffset((double)args.NewValue);
            }
        }

        private static bool ShouldDeferToNestedScrollViewer(ScrollViewer owner, int wheelDelta)
        {
            // Looks only at IsMouseOver, so it also covers nested viewers that were never clicked.
            var nested = FindMouseOverNestedScrollViewer(owner, owner);
            return nested != null && CanScroll(nested, wheelDelta);
        }

        private static bool TryScrollActiveNestedScrollViewer(ScrollViewer owner, DependencyObject? source, int wheelDelta)
        {
            var nested = GetActiveNestedScrollViewer(owner);
            // The stored viewer may have left the owner's tree since it was clicked, so it is
            // checked again on every wheel event.
            if (nested == null || !IsDescendantOf(nested, owner) || !CanScroll(nested, wheelDelta))
            {
                return false;
            }

            // Scrolls the nested viewer directly by the same 0.72 factor, without animation.
            nested.ScrollToVerticalOffset(Math.Clamp(nested.VerticalOffset - wheelDelta * 0.72, 0, nested.ScrollableHeight));
            return true;
        }

        private static bool CanScroll(ScrollViewer viewer, int wheelDelta)
        {
            if (viewer.ScrollableHeight <= 0)
            {
                return false;
            }

            // A zero or negative delta means downward, where the offset grows. The 0.5 px margin
            // counts a viewer within half a pixel of an edge as stopped: with ScrollableHeight 300
            // and offset 299.7, it cannot scroll down.
            return wheelDelta <= 0
                ? viewer.VerticalOffset < viewer.ScrollableHeight - 0.5
                : viewer.VerticalOffset > 0.5;
        }

        private static ScrollViewer? FindMouseOverNestedScrollViewer(DependencyObject root, ScrollViewer owner)
        {
            // An exception at this level ends its search with null. Deeper levels catch their own
            // exceptions, so the loop goes on to later children.
            try
            {
                // Depth-first: a child's subtree is searched before the child itself. IsMouseOver
                // is also true on ancestors of the hovered element, so the innermost hovered
                // scrollable viewer wins. The owner itself is skipped.
                var childCount = VisualTreeHelper.GetChildrenCount(root);
                for (var i = 0; i < childCount; i++)
                {
                    var child = VisualTreeHelper.GetChild(root, i);
                    var nestedInChild = FindMouseOverNestedScrollViewer(child, owner);
                    if (nestedInChild != null)
                    {
                        return nestedInChild;
                    }

                    if (child is ScrollViewer scrollViewer
                        && scrollViewer != owner
                        && scrollViewer.IsMouseOver
                        && scrollViewer.ScrollableHeight > 0)
                    {
                        return scrollViewer;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private static ScrollViewer? FindNestedScrollViewerFromSource(DependencyObject? source, ScrollViewer owner)
        {
            // Walks up from the clicked element. Reaching the owner means the click was on the
            // owner's own content, so no nested viewer is chosen.
            var current = source;
            while (current != null)
            {
                if (ReferenceEquals(current, owner))
                {
                    return null;
                }

                if (current is ScrollViewer scrollViewer && scrollViewer.ScrollableHeight > 0)
                {
                    return scrollViewer;
                }

                // A FlowDocumentScrollViewer is not a ScrollViewer, so the scrollable ScrollViewer
                // inside its visual tree is used instead.
                if (current is FlowDocumentScrollViewer flowDocumentScrollViewer)
                {
                    var documentViewer = FindVisualChild<ScrollViewer>(flowDocumentScrollViewer);
                    if (documentViewer != null && documentViewer.ScrollableHeight > 0)
                    {
                        return documentViewer;
                    }
                }

                current = ParentOf(current);
            }

            return null;
        }

        private static bool IsDescendantOf(DependencyObject? source, DependencyObject ancestor)
        {
            var current = source;
            while (current != null)
            {
                if (ReferenceEquals(current, ancestor))
                {
                    return true;
                }

                current = ParentOf(current);
            }

            return false;
        }

        private static DependencyObject? ParentOf(DependencyObject current)
        {
            if (current is FrameworkElement frameworkElement)
            {
                // Prefers the logical parent and falls back to the visual parent for elements that
                // have no logical parent, such as template parts.
                return frameworkElement.Parent ?? TryVisualParent(frameworkElement);
            }

            if (current is FrameworkContentElement contentElement)
            {
                // Content elements such as Run or Paragraph are not visuals and have only a
                // logical parent.
                return contentElement.Parent;
            }

            return TryVisualParent(current);
        }

        private static DependencyObject? TryVisualParent(DependencyObject current)
        {
            try
            {
                // GetParent throws for objects that are not visuals; this ends the walk with null
                // instead.
                return VisualTreeHelper.GetParent(current);
            }
            catch
            {
                return null;
            }
        }

        private static void OnNestedPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
        {
            if (sender is not ScrollViewer nested)
            {
                return;
            }

            // Runs after the owner's tunnelling handler, so the viewer the user actually clicked
            // overrides the owner's choice.
            var owner = FindParentSmoothScrollViewer(nested);
            if (owner != null)
            {
                SetActiveNestedScrollViewer(owner, nested);
            }
        }

        private static ScrollViewer? FindParentSmoothScrollViewer(DependencyObject source)
        {
            // Starts at the parent, so an enabled viewer never finds itself; the nearest enabled
            // ancestor wins.
            var current = ParentOf(source);

            while (current != null)
            {
                if (current is ScrollViewer scrollViewer && GetIsEnabled(scrollViewer))
                {
                    return scrollViewer;
                }

                current = ParentOf(current);
            }

            return null;
        }
    }
}
