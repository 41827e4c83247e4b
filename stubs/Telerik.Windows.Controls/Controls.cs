// Stand-in for Telerik UI for WPF, which can't be had here: not Telerik's code, written from LanraNex's calls.
// The controls that Search.xaml and its code use, each a plain WPF control of the nearest kind.
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows
{
    public delegate void RadRoutedEventHandler(object sender, RadRoutedEventArgs e);

    public class RadRoutedEventArgs : RoutedEventArgs
    {
        public RadRoutedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
        {
        }
    }
}

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// Setting IsBusy to true shows no busy overlay here, unlike Telerik's indicator, which covers
    /// its content with BusyContent while busy.
    /// </summary>
    public class RadBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(RadBusyIndicator));
        public static readonly DependencyProperty BusyContentProperty = DependencyProperty.Register("BusyContent", typeof(object), typeof(RadBusyIndicator));

        static RadBusyIndicator()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadBusyIndicator), new FrameworkPropertyMetadata(typeof(ContentControl)));
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        public object BusyContent
        {
            get { return GetValue(BusyContentProperty); }
            set { SetValue(BusyContentProperty, value); }
        }
    }

    public class RadWatermarkTextBox : TextBox
    {
        static RadWatermarkTextBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadWatermarkTextBox), new FrameworkPropertyMetadata(typeof(TextBox)));
        }
    }

    /// <summary>
    /// This pager has no template, so it draws nothing, and it never pages Source, whereas
    /// Telerik's pager splits the source into pages of PageSize items.
    /// </summary>
    public class RadDataPager : Control
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register("Source", typeof(IEnumerable), typeof(RadDataPager));

        public IEnumerable Source
        {
            get { return (IEnumerable)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public int PageSize { get; set; }
    }

    public class RadMenu : Menu
    {
        static RadMenu()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadMenu), new FrameworkPropertyMetadata(typeof(Menu)));
        }
    }

    public class RadMenuItem : MenuItem
    {
        public static new readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent("Click", RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadMenuItem));

        static RadMenuItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadMenuItem), new FrameworkPropertyMetadata(typeof(MenuItem)));
        }

        public new event RadRoutedEventHandler Click
        {
            add { AddHandler(ClickEvent, value); }
            remove { RemoveHandler(ClickEvent, value); }
        }

        protected override void OnClick()
        {
            base.OnClick();
            RaiseEvent(new RadRoutedEventArgs(ClickEvent, this));
        }
    }

    public class Theme
    {
    }

    public class Windows8Theme : Theme
    {
    }

    public static class StyleManager
    {
        /// <summary>
        /// The theme is only stored here, while Telerik's StyleManager restyles its controls with
        /// the theme set.
        /// </summary>
        public static Theme ApplicationTheme { get; set; }
    }

    public class Windows8Palette
    {
        public static Windows8Palette Palette { get; } = new Windows8Palette();

        public Color MainColor { get; set; }
        public Color AccentColor { get; set; }
        public FontFamily FontFamily { get; set; }
        public FontFamily FontFamilyLight { get; set; }
        public FontFamily FontFamilyStrong { get; set; }
        public double FontSize { get; set; }
        public double FontSizeS { get; set; }
    }

    public static class ChildrenOfTypeExtensions
    {
        /// <summary>
        /// All the descendants of an element in the visual tree that are of type T, depth first
        /// </summary>
        public static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is T match)
                    yield return match;
                foreach (var descendant in child.ChildrenOfType<T>())
                    yield return descendant;
            }
        }
    }
}
