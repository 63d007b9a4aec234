using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RenvaLix.NINA.Nightfront.Activity
{
    /// <summary>
    /// Scrolls the log's ScrollViewer to its newest end whenever the bound request changes,
    /// and again when the viewer is loaded.
    /// </summary>
    public static class NightFrontLogScroll
    {
        public static readonly DependencyProperty RequestProperty =
            DependencyProperty.RegisterAttached(
                "Request", typeof(int), typeof(NightFrontLogScroll),
                new PropertyMetadata(-1, OnRequestChanged));

        public static int GetRequest(DependencyObject element)
        {
            return (int)element.GetValue(RequestProperty);
        }

        public static void SetRequest(DependencyObject element, int value)
        {
            element.SetValue(RequestProperty, value);
        }

        private static void OnRequestChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ScrollViewer viewer))
            {
                return;
            }
            // A reopened panel is scrolled again once it is loaded.
            viewer.Loaded -= OnLoaded;
            viewer.Loaded += OnLoaded;
            ScrollToLatest(viewer);
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is ScrollViewer viewer)
            {
                ScrollToLatest(viewer);
            }
        }

        internal static void ScrollToLatest(ScrollViewer viewer)
        {
            // Loaded: the entry that bumped the request has been added to the list, but not
            // yet measured at the moment the property is set.
            viewer.Dispatcher.BeginInvoke(
                DispatcherPriority.Loaded,
                (Action)(() => viewer.ScrollToEnd()));
        }
    }
}
