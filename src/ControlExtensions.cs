using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls;

namespace LanraNex
{
    /// <summary>
    /// Finds elements in a control's visual tree
    /// </summary>
    public static class ControlExtensions
    {
        /// <summary>
        /// The ItemsControl that holds an element, up its visual tree
        /// </summary>
        public static ItemsControl FindItemsConrolParent(DependencyObject element)
        {
            // Only ancestors are checked, not the element itself. The result is null when no
            // ancestor is an ItemsControl.
            var parent = VisualTreeHelper.GetParent(element);
            while (parent != null && !(parent is ItemsControl))
                parent = VisualTreeHelper.GetParent(parent);
            return parent as ItemsControl;
        }

        /// <summary>
        /// The named part of a control's template
        /// </summary>
        public static T GetTemplateChild<T>(this Control control, string name) where T : DependencyObject
        {
            // Null when the control has no template, or when no part has that name and type.
            // FindName needs the template already applied.
            return control.Template?.FindName(name, control) as T;
        }

        /// <summary>
        /// The first descendant of an element of type T, depth first
        /// </summary>
        public static T FindChildByType<T>(this DependencyObject element) where T : DependencyObject
        {
            // Null when there is no descendant of type T.
            return element.ChildrenOfType<T>().FirstOrDefault();
        }
    }
}
