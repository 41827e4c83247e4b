// Stand-in for Telerik UI for WPF, which can't be had here: not Telerik's code, written from LanraNex's calls.
// RadGridView shows each item as a GridViewRow whose DataContext is the item and whose content uses the first column's
// CellTemplate, under an insert row when ShowInsertRow is set; it edits nothing itself, so its edit events are only declared.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// Only the first column's CellTemplate reaches the screen, while headers, widths and the other
    /// columns are stored for callers to read.
    /// </summary>
    public class RadGridView : GridViewDataControl
    {
    }

    public class GridViewColumn : DependencyObject
    {
        public string UniqueName { get; set; }
        public object Header { get; set; }
        public ColumnWidth Width { get; set; }
        public DataTemplate CellTemplate { get; set; }
    }

    public class GridViewDataColumn : GridViewColumn
    {
        public Binding DataMemberBinding { get; set; }
    }

    public class GridViewComboBoxColumn : GridViewDataColumn
    {
        public IEnumerable ItemsSource { get; set; }
    }

    public class GridViewToggleRowDetailsColumn : GridViewColumn
    {
    }

    public class GridViewColumnCollection : ObservableCollection<GridViewColumn>
    {
        public GridViewColumn this[string uniqueName]
        {
            get { return this.FirstOrDefault(column => column.UniqueName == uniqueName); }
        }
    }

    /// <summary>
    /// A column's width: "*", "2*", "Auto" or pixels in XAML, pixels in code
    /// </summary>
    [TypeConverter(typeof(ColumnWidthConverter))]
    public struct ColumnWidth
    {
        public ColumnWidth(GridLength length)
        {
            Length = length;
        }

        public GridLength Length { get; }

        public static implicit operator ColumnWidth(double pixels)
        {
            return new ColumnWidth(new GridLength(pixels));
        }
    }

    public class ColumnWidthConverter : TypeConverter
    {
        /// <summary>
        /// Widths go through WPF's GridLengthConverter, so a width of SizeToCells or SizeToHeader,
        /// which Telerik's grid accepts, fails to convert here.
        /// </summary>
        private static readonly GridLengthConverter LengthConverter = new GridLengthConverter();

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return LengthConverter.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return new ColumnWidth((GridLength)LengthConverter.ConvertFrom(context, culture, value));
        }
    }
}

namespace Telerik.Windows.Controls.GridView
{
    public class GridViewDataControl : Selector
    {
        public GridViewDataControl()
        {
            Columns = new GridViewColumnCollection();

            var insertRow = new FrameworkElementFactory(typeof(GridViewNewRow));
            insertRow.SetValue(DockPanel.DockProperty, Dock.Top);
            // ShowInsertRow is a plain property, so this binding takes its value when the template
            // is applied, and later changes don't show, unlike in Telerik's grid.
            insertRow.SetBinding(VisibilityProperty, new Binding("ShowInsertRow") { RelativeSource = RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() });
            var scrollViewer = new FrameworkElementFactory(typeof(GridViewScrollViewer));
            scrollViewer.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            var root = new FrameworkElementFactory(typeof(DockPanel));
            root.AppendChild(insertRow);
            root.AppendChild(scrollViewer);
            Template = new ControlTemplate(typeof(GridViewDataControl)) { VisualTree = root };
        }

        public event EventHandler<EventArgs> DataLoaded;
        public event EventHandler<GridViewAddingNewEventArgs> AddingNewDataItem;
#pragma warning disable CS0067 // raised by a grid that edits, which this stand-in doesn't
        public event EventHandler<GridViewCellEditEndedEventArgs> CellEditEnded;
        public event EventHandler<GridViewCellValidatingEventArgs> CellValidating;
        public event EventHandler<GridViewRowEditEndedEventArgs> RowEditEnded;
        public event EventHandler<GridViewRowValidatingEventArgs> RowValidating;
#pragma warning restore CS0067

        public GridViewColumnCollection Columns { get; private set; }
        public GridViewColumn CurrentColumn { get; set; }
        public object CurrentItem { get; set; }
        public GridViewCellInfo CurrentCellInfo { get; set; }
        public DataTemplate RowDetailsTemplate { get; set; }
        /// <summary>
        /// These are only stored and are false by default, whereas Telerik's grid acts on them and
        /// by default generates columns and shows column headers and a group panel.
        /// </summary>
        public bool AutoGenerateColumns { get; set; }
        public bool IsReadOnly { get; set; }
        public bool ShowGroupPanel { get; set; }
        public bool ShowColumnHeaders { get; set; }
        public bool ShowInsertRow { get; set; }
        public bool CanUserFreezeColumns { get; set; }
        public Visibility RowIndicatorVisibility { get; set; }
        public DataGridGridLinesVisibility GridLinesVisibility { get; set; }

        /// <summary>
        /// Asks AddingNewDataItem for a new item and adds it to the items source
        /// </summary>
        public void BeginInsert()
        {
            // The new item goes straight into the source with no edit step, while Telerik's grid
            // instead opens it in the insert row and adds it when that edit is committed.
            var args = new GridViewAddingNewEventArgs { OwnerGridViewItemsControl = this };
            AddingNewDataItem?.Invoke(this, args);
            if (!args.Cancel && args.NewObject != null)
                (ItemsSource as IList)?.Add(args.NewObject);
        }

        public void ScrollIndexIntoView(int index)
        {
            (ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement)?.BringIntoView();
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            DataLoaded?.Invoke(this, EventArgs.Empty);
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new GridViewRow();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is GridViewRow;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            ((GridViewRow)element).ContentTemplate = Columns.FirstOrDefault()?.CellTemplate;
        }
    }

    public class GridViewRow : ContentControl
    {
        static GridViewRow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(GridViewRow), new FrameworkPropertyMetadata(typeof(ContentControl)));
        }

        public object Item
        {
            get { return DataContext; }
        }

        /// <summary>
        /// A cell for each column of the grid that shows the row
        /// </summary>
        public IList<GridViewCell> Cells
        {
            // Each get builds new cells outside the visual tree, with the item as DataContext but
            // no content, whereas Telerik returns the row's realized cells.
            get
            {
                var grid = (GridViewDataControl)ItemsControl.ItemsControlFromItemContainer(this);
                return grid.Columns.Select(column => new GridViewCell { Column = column, DataContext = Item }).ToList();
            }
        }
    }

    public class GridViewNewRow : ContentControl
    {
        static GridViewNewRow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(GridViewNewRow), new FrameworkPropertyMetadata(typeof(ContentControl)));
        }
    }

    public class GridViewCell : ContentControl
    {
        public GridViewColumn Column { get; set; }
    }

    public class GridViewScrollViewer : ScrollViewer
    {
        static GridViewScrollViewer()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(GridViewScrollViewer), new FrameworkPropertyMetadata(typeof(ScrollViewer)));
        }
    }

    public class GridViewCellInfo
    {
        public GridViewCellInfo(object item, GridViewColumn column)
        {
            Item = item;
            Column = column;
        }

        public object Item { get; private set; }
        public GridViewColumn Column { get; private set; }
    }

    public enum GridViewEditOperationType
    {
        None,
        Insert,
        Edit
    }

    public enum GridViewEditAction
    {
        Commit,
        Cancel
    }

    public class GridViewAddingNewEventArgs : CancelEventArgs
    {
        public GridViewDataControl OwnerGridViewItemsControl { get; set; }
        public object NewObject { get; set; }
    }

    public class GridViewCellEditEndedEventArgs : EventArgs
    {
        public GridViewEditAction EditAction { get; set; }
        public GridViewCell Cell { get; set; }
        public object OldData { get; set; }
        public object NewData { get; set; }
    }

    public class GridViewCellValidatingEventArgs : EventArgs
    {
        public GridViewCell Cell { get; set; }
        public object OldValue { get; set; }
        public object NewValue { get; set; }
        public bool IsValid { get; set; } = true;
        public string ErrorMessage { get; set; }
    }

    public class GridViewRowEditEndedEventArgs : EventArgs
    {
        public GridViewEditOperationType EditOperationType { get; set; }
        public GridViewRow Row { get; set; }
    }

    public class GridViewRowValidatingEventArgs : EventArgs
    {
        public GridViewRow Row { get; set; }
        public IList<GridViewCellValidationResult> ValidationResults { get; } = new List<GridViewCellValidationResult>();
        public bool IsValid { get; set; } = true;
    }
}

namespace Telerik.Windows.Data
{
    public class GridViewCellValidationResult
    {
        public string PropertyName { get; set; }
        public string ErrorMessage { get; set; }
    }
}
