// Stand-in for Telerik UI for WPF, which can't be had here: not Telerik's code, written from LanraNex's calls.
// The drag and drop manager's attached properties and events that Search.xaml and its handlers use; it starts no drag of its own.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls.DragDrop
{
    /// <summary>
    /// Types and routed events of Telerik's drag and drop manager are registered so that handlers
    /// can attach, but nothing in this stub ever raises them.
    /// </summary>
    public enum DragStatus
    {
        DragQuery,
        DragComplete,
        DropDestinationQuery,
        DropPossible,
        DropImpossible,
        DropCancel,
        DropComplete
    }

    public enum DragExecutionMode
    {
        Legacy,
        Preview
    }

    public class DragDropOptions
    {
        public FrameworkElement Source { get; set; }
        public FrameworkElement Destination { get; set; }
        public DragStatus Status { get; set; }
        public object DragCue { get; set; }
        public object Payload { get; set; }
        public Point CurrentDragPoint { get; set; }
    }

    public class DragDropEventArgs : RadRoutedEventArgs
    {
        public DragDropEventArgs(RoutedEvent routedEvent, object source, DragDropOptions options) : base(routedEvent, source)
        {
            Options = options;
        }

        public DragDropOptions Options { get; private set; }
    }

    public class DragDropQueryEventArgs : DragDropEventArgs
    {
        public DragDropQueryEventArgs(RoutedEvent routedEvent, object source, DragDropOptions options) : base(routedEvent, source, options)
        {
        }

        public bool? QueryResult { get; set; }
    }

    public class DragVisualCue : ContentControl
    {
        static DragVisualCue()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DragVisualCue), new FrameworkPropertyMetadata(typeof(ContentControl)));
        }
    }

    public static class RadDragAndDropManager
    {
        /// <summary>
        /// Setting AllowDrag here makes nothing draggable, whereas in Telerik dragging such an
        /// element raises the drag and drop events declared below as the drag goes on.
        /// </summary>
        public static readonly DependencyProperty AllowDragProperty = DependencyProperty.RegisterAttached("AllowDrag", typeof(bool), typeof(RadDragAndDropManager));
        public static readonly DependencyProperty AllowDropProperty = DependencyProperty.RegisterAttached("AllowDrop", typeof(bool), typeof(RadDragAndDropManager));

        public static readonly RoutedEvent DragQueryEvent = EventManager.RegisterRoutedEvent("DragQuery", RoutingStrategy.Bubble, typeof(EventHandler<DragDropQueryEventArgs>), typeof(RadDragAndDropManager));
        public static readonly RoutedEvent DragInfoEvent = EventManager.RegisterRoutedEvent("DragInfo", RoutingStrategy.Bubble, typeof(EventHandler<DragDropEventArgs>), typeof(RadDragAndDropManager));
        public static readonly RoutedEvent DropQueryEvent = EventManager.RegisterRoutedEvent("DropQuery", RoutingStrategy.Bubble, typeof(EventHandler<DragDropQueryEventArgs>), typeof(RadDragAndDropManager));
        public static readonly RoutedEvent DropInfoEvent = EventManager.RegisterRoutedEvent("DropInfo", RoutingStrategy.Bubble, typeof(EventHandler<DragDropEventArgs>), typeof(RadDragAndDropManager));

        /// <summary>
        /// The mode is only stored here, while in Telerik it chooses how drags are carried out.
        /// </summary>
        public static DragExecutionMode ExecutionMode { get; set; }

        public static bool GetAllowDrag(DependencyObject element) { return (bool)element.GetValue(AllowDragProperty); }
        public static void SetAllowDrag(DependencyObject element, bool value) { element.SetValue(AllowDragProperty, value); }
        public static bool GetAllowDrop(DependencyObject element) { return (bool)element.GetValue(AllowDropProperty); }
        public static void SetAllowDrop(DependencyObject element, bool value) { element.SetValue(AllowDropProperty, value); }

        public static void AddDragQueryHandler(DependencyObject element, EventHandler<DragDropQueryEventArgs> handler) { ((UIElement)element).AddHandler(DragQueryEvent, handler); }
        public static void AddDragInfoHandler(DependencyObject element, EventHandler<DragDropEventArgs> handler) { ((UIElement)element).AddHandler(DragInfoEvent, handler); }
        public static void AddDropQueryHandler(DependencyObject element, EventHandler<DragDropQueryEventArgs> handler) { ((UIElement)element).AddHandler(DropQueryEvent, handler); }
        public static void AddDropInfoHandler(DependencyObject element, EventHandler<DragDropEventArgs> handler) { ((UIElement)element).AddHandler(DropInfoEvent, handler); }

        /// <summary>
        /// A cue to show under the pointer while the element is dragged, sized as the element
        /// </summary>
        public static DragVisualCue GenerateVisualCue(FrameworkElement source)
        {
            return new DragVisualCue { Width = source.ActualWidth, Height = source.ActualHeight };
        }
    }
}
