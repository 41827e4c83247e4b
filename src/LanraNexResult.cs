/*
 * Builds the WPF visual tree for each search hit, then aligns those trees across the rows of a
 * Telerik RadGridView. CreateSearchResultsRowGrid stacks a category header over an optional image
 * and a wrap panel of columns, with one bordered column per child element of the result's XML row.
 * Each column holds a caption and a value. The value is either plain text or a hyperlink whose Tag
 * carries a semicolon-separated message. Once the grid has been laid out, PrettifySearchColumns
 * measures the captions and values, gives matching ones a common minimum width, and removes the
 * border from columns at each category's highest counted position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace LanraNex
{
   /// <summary>
   /// One search hit. The child elements of DataRow become the displayed columns, TableName drives
   /// caption lookup and invoice handling, and ShowImage decides whether an image cell is built at
   /// all.
   /// </summary>
   [Serializable]
   public class SearchResult
   {
      public string SearchCategory { get; set; }
      public string TableName { get; set; }
      public string ImagePath { get; set; }
      public Visibility ShowImage { get; set; }
      public XmlNode DataRow { get; set; }
   }

   public class SearchResultRenderer
   {
      /// <summary>
      /// Lays out a two-by-two grid. The header spans both columns of row 0. Row 1 puts the image
      /// in the auto-width column and the details in the star column, or lets the details span both
      /// columns when no image is built. The builders read styles through parent.FindResource.
      /// appstrings is dynamic and needs an sNoImageAvailable member only when the image file is
      /// missing.
      /// </summary>
      public static Grid CreateSearchResultsRowGrid(SearchResult searchItem, FrameworkElement parent, dynamic appstrings)
      {
         Grid grid = new Grid()
            {
               RowDefinitions = { 
                  new RowDefinition() { Height = (GridLength)new GridLengthConverter().ConvertFrom("auto") }, 
                  new RowDefinition() { Height = (GridLength)new GridLengthConverter().ConvertFrom("auto") }, 
               },
               ColumnDefinitions = { 
                  new ColumnDefinition() { Width = (GridLength)new GridLengthConverter().ConvertFrom("auto") }, 
                  new ColumnDefinition() { Width = (GridLength)new GridLengthConverter().ConvertFrom("*") }, 
               }
            };

         var tbHeader = CreateSearchResultsHeader(searchItem, parent);
         tbHeader.SetValue(Grid.RowProperty, 0);
         tbHeader.SetValue(Grid.ColumnProperty, 0);
         tbHeader.SetValue(Grid.ColumnSpanProperty, 2);

         UIElement imgBorder = CreateSearchResultsImage(searchItem, parent, appstrings);
         if (imgBorder != null)
         {
            imgBorder.SetValue(Grid.RowProperty, 1);
            imgBorder.SetValue(Grid.ColumnProperty, 0);
         }

         var wpDetails = CreateSearchResultsRowDetails(searchItem, parent);
         // Without this span the details would sit only in the auto-width column, and the star
         // column would stay empty.
         if (imgBorder == null)
         {
            wpDetails.SetValue(Grid.RowProperty, 1);
            wpDetails.SetValue(Grid.ColumnProperty, 0);
            wpDetails.SetValue(Grid.ColumnSpanProperty, 2);
         }
         else
         {
            wpDetails.SetValue(Grid.RowProperty, 1);
            wpDetails.SetValue(Grid.ColumnProperty, 1);
         }

         grid.Children.Add(tbHeader);
         if (imgBorder != null) grid.Children.Add(imgBorder);
         grid.Children.Add(wpDetails);

         return grid;
      }

      /// <summary>
      /// Splits the header into a spacer with no text, in the auto-width column, and the category
      /// text in the star column; any width the spacer takes comes from its style.
      /// </summary>
      private static Grid CreateSearchResultsHeader(SearchResult searchItem, FrameworkElement parent)
      {
         Grid grid = new Grid()
            {
               RowDefinitions = { 
                  new RowDefinition() { Height = (GridLength)new GridLengthConverter().ConvertFrom("auto") }, 
               },
               ColumnDefinitions = { 
                  new ColumnDefinition() { Width = (GridLength)new GridLengthConverter().ConvertFrom("auto") }, 
                  new ColumnDefinition() { Width = (GridLength)new GridLengthConverter().ConvertFrom("*") }, 
               }
            };

         TextBlock tbHeaderSpacer = new TextBlock()
            {
               Name = "tbSearchCategoryHeaderSpacer",
               Style = parent.FindResource("stSearchResultsCategoryHeaderSpacer") as Style,
            };

         TextBlock tbHeader = new TextBlock()
            {
               Name = "tbSearchCategoryHeader",
               Style = parent.FindResource("stSearchResultsCategoryHeader") as Style,

               Text = searchItem.SearchCategory
            };

         tbHeaderSpacer.SetValue(Grid.RowProperty, 0);
         tbHeaderSpacer.SetValue(Grid.ColumnProperty, 0);
         tbHeader.SetValue(Grid.RowProperty, 0);
         tbHeader.SetValue(Grid.ColumnProperty, 1);

         grid.Children.Add(tbHeaderSpacer);
         grid.Children.Add(tbHeader);

         return grid;
      }

      /// <summary>
      /// Returns null unless ShowImage is exactly Visible; the caller treats null as the signal to
      /// widen the details. When the file at ImagePath exists, it is loaded through
      /// ImageSourceConverter and scaled uniformly inside the border. Otherwise the border shows
      /// the sNoImageAvailable string instead.
      /// </summary>
      private static Border CreateSearchResultsImage(SearchResult searchItem, FrameworkElement parent, dynamic appStrings)
      {
         if (searchItem.ShowImage != Visibility.Visible)
            return null;

         Border bdrImage = new Border();
         bdrImage.Style = parent.FindResource("stSearchResultsImageBorder") as Style;

         if (File.Exists(searchItem.ImagePath))
         {
            Image img = new Image();
            img.HorizontalAlignment = HorizontalAlignment.Stretch;
            img.VerticalAlignment = VerticalAlignment.Stretch;
            img.Stretch = Stretch.Uniform;

            img.Source = new ImageSourceConverter().ConvertFrom(searchItem.ImagePath) as ImageSource;

            bdrImage.Child = img;
         }
         else
         {
            TextBlock tbNoImage = new TextBlock()
            {
               Style = parent.FindResource("stSearchResultsImageNoImage") as Style,
               Text = appStrings.sNoImageAvailable
            };

            bdrImage.Child = tbNoImage;
         }
         return bdrImage;
      }

      /// <summary>
      /// Builds the wrap panel of column borders, one for each named, non-image child node of
      /// DataRow, in document order. A null result yields an empty panel that still carries the
      /// esGridRow name.
      /// </summary>
      private static WrapPanel CreateSearchResultsRowDetails(SearchResult searchItem, FrameworkElement parent)
      {
         if (searchItem == null)
            return new WrapPanel() { Name = "esGridRow" };

         WrapPanel wpGridRowColumnGroup = new WrapPanel();
         // The style dictionary is loaded into the panel's own resources so FindResource works
         // before the panel joins any visual tree. The panel is then passed as parent to every
         // column builder, so the column styles resolve from this dictionary or from application
         // resources.
         wpGridRowColumnGroup.Resources = wpGridRowColumnGroup.Resources ?? new ResourceDictionary();

         wpGridRowColumnGroup.Resources.Source = new Uri("/LanraNex;component/EnterpriseSearchStyles.xaml", UriKind.RelativeOrAbsolute);
         wpGridRowColumnGroup.Style = wpGridRowColumnGroup.FindResource("stSearchResultsGridRow") as Style;
         // PrettifySearchColumns looks for the esGridRow name in its second pass, so a panel
         // without this name is skipped there.
         wpGridRowColumnGroup.Tag = "esGridRow" + "|" + searchItem.SearchCategory;
         wpGridRowColumnGroup.Name = "esGridRow";

         foreach (XmlNode child in searchItem.DataRow.ChildNodes)
         {
            var bdr = CreateColumnFromNode(searchItem, wpGridRowColumnGroup, child);
            if (bdr != null)
               wpGridRowColumnGroup.Children.Add(bdr);
         }

         return wpGridRowColumnGroup;
      }

      /// <summary>
      /// Maps one XML child to a column. Nodes named image, in any letter case, produce no column,
      /// and neither does an empty name; the node's InnerText, including nested text, becomes the
      /// value.
      /// </summary>
      static Border CreateColumnFromNode(SearchResult searchItem, FrameworkElement parent, XmlNode node)
      {
         var column = node.Name;

         if (column.ToLower() == "image")
            return null;

         var content = node.InnerText;

         if (!string.IsNullOrEmpty(column))
            return CreateColumnControl(searchItem, parent, column, content);

         return null;
      }

      /// <summary>
      /// Builds one column: a border with a copy-value context menu, holding a wrap panel of
      /// drop-down arrow, caption and value, in that order. PrettifySearchColumns depends on the
      /// border's Child being this wrap panel and on the caption and value carrying a ControlTag.
      /// </summary>
      static Border CreateColumnControl(SearchResult searchItem, FrameworkElement parent, string columnName, string content)
      {
         Border _bdrColumn = new Border();
         _bdrColumn.Style = parent.FindResource("stSearchResultsGridRowColumnBorder") as Style;
         _bdrColumn.Name = "esGridRowColumnBorder";
         _bdrColumn.Tag = "esGridRowColumnBorder" + "|" + searchItem.SearchCategory;

         // copy value context menu
         _bdrColumn.ContextMenu = new ContextMenu();
         MenuItem miCopyValue = new MenuItem();
         miCopyValue.Header = "Copy Value: " + content;
         // The handler captures content, so each menu item copies its own column's raw value as
         // plain text.
         miCopyValue.Click += (s1, e1) => { Clipboard.SetText(content, TextDataFormat.Text); };
         _bdrColumn.ContextMenu.Items.Add(miCopyValue);

         WrapPanel wpGridRowColumn = new WrapPanel();
         wpGridRowColumn.Style = parent.FindResource("stSearchResultsGridRowColumn") as Style;
         wpGridRowColumn.Tag = "esGridRowColumn" + "|" + searchItem.SearchCategory;

         // dropdown arrow icon
         System.Windows.Shapes.Path pthDropDownArrow = new System.Windows.Shapes.Path();
         pthDropDownArrow.Name = "esGridRowDropDownArrow";
         pthDropDownArrow.Style = parent.FindResource("stSearchResultsRowDropDownArrow") as Style;
         // A left click on the arrow opens the border's context menu; marking the event handled
         // stops it from bubbling further up the tree.
         pthDropDownArrow.MouseLeftButtonDown += delegate(object s1, MouseButtonEventArgs e1)
         {
            e1.Handled = true;
            _bdrColumn.ContextMenu.IsOpen = true;
         };

         // column caption
         var columnInfo = DdsTablesColumnsCache.GetColumnInfo(searchItem.TableName, columnName);
         TextBlock tbColumnCaption = new TextBlock();
         tbColumnCaption.Style = parent.FindResource("stSearchResultsGridRowColumnCaption") as Style;
         // With no column info the caption falls back to the raw element name, for example
         // Customer:.
         tbColumnCaption.Text = (columnInfo?.TranslatedColumnDescription ?? columnName) + ":";
         // Class ends in 0 until PrettifySearchColumns rewrites it with the counted position, for
         // example esGridRowColumnCaption|Customers|2.
         tbColumnCaption.Tag = new ControlTag("esGridRowColumnCaption" + "|" + searchItem.SearchCategory + "|" + "0", columnInfo);
         tbColumnCaption.Name = "esGridRowColumnCaption";

         // column content
         TextBlock tbColumnContent = new TextBlock();
         tbColumnContent.Tag = new ControlTag("esGridRowColumnContent" + "|" + searchItem.SearchCategory + "|" + "0", columnInfo);
         tbColumnContent.Name = "esGridRowColumnContent";

         // Invoice columns choose by table. ApInvoice links when column info exists, any other
         // table starting with Ap shows plain text, and every remaining table links when column
         // info exists.
         if (columnName.ToLower() == "invoice")
         {
            if (searchItem.TableName == "ApInvoice")
            {
               SetupContentTextBlock(searchItem, tbColumnContent, parent, columnName, content, columnInfo, columnInfo != null);
            }
            else
            {
               if (searchItem.TableName.Substring(0, 2) == "Ap")
               {
                  SetupContentTextBlock(searchItem, tbColumnContent, parent, columnName, content, columnInfo, false);
               }
               else
               {
                  SetupContentTextBlock(searchItem, tbColumnContent, parent, columnName, content, columnInfo, columnInfo != null);
               }
            }
         }
         else if (Helper.ImpLnkKeywords.ContainsKey(columnInfo?.ImpLnkLookupName ?? ""))
         {
            // Reached for a non-invoice column whose lookup name is a key of
            // Helper.ImpLnkKeywords. Missing column info or a missing lookup name is looked up as
            // the empty string, so such a column links only if that key exists.
            SetupContentTextBlock(searchItem, tbColumnContent, parent, columnName, content, columnInfo, true);
         }
         else
         {
            SetupContentTextBlock(searchItem, tbColumnContent, parent, columnName, content, columnInfo, false);
         }

         wpGridRowColumn.Children.Add(pthDropDownArrow);
         wpGridRowColumn.Children.Add(tbColumnCaption);
         wpGridRowColumn.Children.Add(tbColumnContent);

         _bdrColumn.Child = wpGridRowColumn;

         return _bdrColumn;
      }

      /// <summary>
      /// Link values get the hyperlink style and a Hyperlink inline whose Tag holds the message
      /// built below, which can be null. Plain values get the content style and plain Text.
      /// </summary>
      private static void SetupContentTextBlock(SearchResult searchItem, TextBlock tbContent, FrameworkElement parent, string columnName, string content, DdsTablesColumnsCache.ColumnInfo columnInfo, bool asHyperlink)
      {
         if (asHyperlink)
         {
            tbContent.Style = parent.FindResource("stSearchResultsGridRowColumnContentHyperlink") as Style;

            Hyperlink linkSyspro = new Hyperlink();
            linkSyspro.Inlines.Add(content);

            linkSyspro.Tag = GetHyperLinkMessageForSyspro(searchItem, columnName, content, columnInfo);

            tbContent.Inlines.Add(linkSyspro);
         }
         else
         {
            tbContent.Style = parent.FindResource("stSearchResultsGridRowColumnContent") as Style;
            tbContent.Text = content;
         }
      }

      /// <summary>
      /// Builds the text stored on a hyperlink: a keyword, a semicolon, then a payload, or null
      /// when any argument is null or no case matches. Invoice columns branch on the column info's
      /// table. ApInvoice joins the row's Supplier text and the invoice with no separator, for
      /// example Supplier Invoice;S100INV7. Other tables starting with Ap give null, and the rest
      /// join Customer, invoice and DocumentType with pipes.
      /// </summary>
      private static string GetHyperLinkMessageForSyspro(SearchResult searchItem, string columnName, string content, DdsTablesColumnsCache.ColumnInfo columnInfo)
      {
         if (columnName == null || content == null || columnInfo == null)
         {
            return null;
         }
         else if (columnName.ToLower() == "invoice")
         {
            string customer = null;

            switch (columnInfo.TableName)
            {
               case "ApInvoice":
                  string supplier = searchItem.DataRow.SelectSingleNode("Supplier")?.InnerText ?? "";
                  customer = supplier + content;
                  return "Supplier Invoice" + ";" + customer;

               default:
                  if (columnInfo.TableName.Substring(0, 2) == "Ap")
                  {
                     return null;
                  }

                  string _customer = searchItem.DataRow.SelectSingleNode("Customer")?.InnerText ?? "";
                  // DocumentType is left-padded to six characters, so A becomes five spaces
                  // followed by A, giving Customer Invoice;C1|INV7|     A. A missing element gives
                  // an empty string, with no padding.
                  string docType = searchItem.DataRow.SelectSingleNode("DocumentType")?.InnerText.PadLeft(6) ?? "";

                  customer = _customer + "|" + content + "|" + docType;
                  return "Customer Invoice" + ";" + customer;
            }
         }

         string keyword = null;
         // Any other column pairs its lookup name's keyword with the raw value; for example,
         // keyword K and value 123 give K;123.
         if (!String.IsNullOrWhiteSpace(columnInfo.ImpLnkLookupName) && Helper.ImpLnkKeywords.ContainsKey(columnInfo.ImpLnkLookupName))
         {
            keyword = Helper.ImpLnkKeywords[columnInfo.ImpLnkLookupName];
            return keyword + ";" + content;
         }
         return null;
      }

      /// <summary>
      /// Tag object for captions and values. Class is a grouping key, kept mutable so
      /// PrettifySearchColumns can rewrite its position; ColumnInfo may be null.
      /// </summary>
      private class ControlTag
      {
         public ControlTag(string className, DdsTablesColumnsCache.ColumnInfo columnInfo)
         {
            Class = className;
            ColumnInfo = columnInfo;
         }

         public string Class { get; set; }
         public DdsTablesColumnsCache.ColumnInfo ColumnInfo { get; set; }
      }

      /// <summary>
      /// Reads back the message that SetupContentTextBlock stored on a link. Returns null for a
      /// null hyperlink or for one whose Tag is not a string.
      /// </summary>
      public static string GetSysproSmartTagFromHyperlink(Hyperlink hyperlink)
      {
         return hyperlink?.Tag as string;
      }

      /// <summary>
      /// Aligns columns across rows in two passes and must run after layout, because it reads
      /// TranslatePoint positions and ActualWidth. The first pass numbers each border's position
      /// and records the widest caption or value for each class key and the highest position for
      /// each category. The second pass applies those widths as MinWidth and removes borders at the
      /// highest position. Returns false, changing no widths or borders, when nothing was measured.
      /// </summary>
      public static bool PrettifySearchColumns(RadGridView gridView)
      {
         Dictionary<string, double> dicColumnWidths = new Dictionary<string, double>();
         Dictionary<string, int> dicNumRows = new Dictionary<string, int>();

         var gridRows = gridView.ChildrenOfType<GridViewRow>();
         foreach (GridViewRow gridRow in gridRows)
         {
            // prevX and gridCount restart for each row, so positions are counted independently in
            // every row.
            double prevX = 0;
            int gridCount = 0;

            var searchItem = gridRow.DataContext as SearchResult;
            if (searchItem != null)
            {
               var wpGridCellColumnGroup = gridRow.FindChildByType<WrapPanel>();
               if (wpGridCellColumnGroup != null && wpGridCellColumnGroup.Children != null)
               {
                  foreach (Border child in wpGridCellColumnGroup.Children)
                  {
                     Point pt = child.TranslatePoint(new Point(), gridRow);
                     // Trace: borders at X 10, 130 and 250 get positions 1, 2 and 3. A wrapped
                     // border back at X 10 is not right of 250, so it keeps position 3, as does
                     // any later border that does not pass 250. A border exactly at X 0 keeps
                     // position 0.
                     if (pt.X > prevX)
                     {
                        gridCount++;
                        if (dicNumRows.ContainsKey(searchItem.SearchCategory))
                        {
                           dicNumRows[searchItem.SearchCategory] = Math.Max(dicNumRows[searchItem.SearchCategory], gridCount);
                        }
                        else
                        {
                           dicNumRows.Add(searchItem.SearchCategory, gridCount);
                        }
                        prevX = pt.X;
                     }

                     // The position is kept in the border's Tag for the second pass, which reads
                     // it as an int and then clears it.
                     child.Tag = gridCount;

                     var wp = child.Child as WrapPanel;

                     foreach (FrameworkElement column in wp.Children)
                     {
                        var tag = column?.Tag as ControlTag;

                        if (tag != null)
                        {
                           switch (column.Name)
                           {
                              case "esGridRowColumnCaption":
                                 // Class becomes name|category|position, so captions at the same
                                 // position within one category share one width entry across all
                                 // rows.
                                 tag.Class = column.Name + "|" + searchItem.SearchCategory + "|" + gridCount.ToString();
                                 break;
                              case "esGridRowColumnContent":
                                 tag.Class = column.Name + "|" + searchItem.SearchCategory + "|" + gridCount.ToString();
                                 break;
                           }

                           // Keeps the largest ActualWidth for each class key; widths 80, 95 and
                           // 70 leave the entry at 95.
                           double width = column.ActualWidth;
                           if (dicColumnWidths.ContainsKey(tag.Class))
                           {
                              if (dicColumnWidths[tag.Class] < width)
                              {
                                 dicColumnWidths[tag.Class] = width;
                              }
                           }
                           else
                           {
                              dicColumnWidths.Add(tag.Class, width);
                           }
                        }
                     }
                  }
               }
            }

         }

         if (dicColumnWidths.Count == 0)
         {
            return false;
         }

         foreach (GridViewRow gridRow in gridRows)
         {
            var searchItem = gridRow.DataContext as SearchResult;
            // Rows without a SearchResult or without a panel named esGridRow are skipped.
            var wpGridRow = gridRow.ChildrenOfType<WrapPanel>().FirstOrDefault((wp) => wp.Name == "esGridRow");
            if (searchItem == null || wpGridRow == null)
               continue;

            foreach (Border child in wpGridRow.Children)
            {
               // A border whose position equals its category's highest count, taken from the first
               // pass over every row, loses its border thickness.
               if (dicNumRows[searchItem.SearchCategory] == (int)child.Tag)
               {
                  child.BorderThickness = new Thickness(0);
               }
               child.Tag = null;

               var wp = child.Child as WrapPanel;

               foreach (FrameworkElement column in wp.Children)
               {
                  var textBlock = column as TextBlock;
                  var tag = column.Tag as ControlTag;

                  if (textBlock != null && tag != null && dicColumnWidths.ContainsKey(tag.Class))
                  {
                     // MinWidth rather than Width lets a text block still grow past the widest
                     // measured value.
                     textBlock.MinWidth = dicColumnWidths[tag.Class];
                  }
               }
            }
         }
         return true;
      }
   }
}
