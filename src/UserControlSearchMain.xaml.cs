/*
 * Runs a global search screen and its settings page. Search text goes to a BackgroundWorker, which
 * calls PerformSearch through the view model's SysproConnection. The returned XML becomes
 * SearchResult rows in GridViewMain, with a category filter toolbar and a floating category header
 * kept in step with scrolling. When LoadSecurityInfo grants rights, the settings page edits
 * SearchCollection in GridViewSettings, validates each cell and row, and serialises the
 * definitions with BuildXmlFromClass for a saved setup (SaveSearchFile) or a temporary one
 * (PerformTestSearch). Worker code writes ResultCount, StartTime and SearchResults, and the
 * completion handlers read them on the UI thread once a run ends. Most connection users open the
 * connection themselves and close it in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security;
using System.Text;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.DragDrop;
using System.Xml;
using System.ComponentModel.Design.Serialization;
using System.Windows.Controls.Primitives;
using Control = System.Windows.Controls.Control;
using TextBox = System.Windows.Controls.TextBox;
using Telerik.Windows.Controls.GridView;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows;
using Telerik.Windows.Data;
using LanraNex.SearchSettings;
using Expression = LanraNex.SearchSettings.Expression;

namespace LanraNex
{
    /// <summary>
    /// Interaction logic for Search
    /// </summary>
    public partial class Search : System.Windows.Controls.UserControl
    {
        #region Properties

        /// <summary>
        /// Signature of HyperlinkClicked. The string is the text that
        /// SearchResultRenderer.GetSysproSmartTagFromHyperlink extracts from the hyperlink clicked
        /// in a result row.
        /// </summary>
        public delegate void HyperlinkClickedEventHandler(string HyperlinkContent);

        /// <summary>
        /// Raised only by ShowSysproPopup. Any exception from the invocation is swallowed there,
        /// including the NullReferenceException raised when no handler is attached.
        /// </summary>
        public event HyperlinkClickedEventHandler HyperlinkClicked;

        /// <summary>
        /// The single view model of the control, also set as DataContext. Its
        /// SearchModel.SysproConnection carries every business-object query, update, delete and
        /// Translate call in this class.
        /// </summary>
        private SearchViewModel _searchViewModel;
        /// <summary>
        /// Set once SearchResultRenderer.PrettifySearchColumns reports success in
        /// GridViewMain_LayoutUpdated. It is cleared on each data load and each time a result row
        /// container loads, so the next layout pass styles the newly rendered columns again.
        /// </summary>
        private bool _hasResultsGridBeenPrettified;
        /// <summary>
        /// Inner scroll viewer of GridViewMain, looked up once by HookScrollbarEvents. Its position
        /// and ViewportWidth drive where UpdateFixedHeaderPosition places the floating header.
        /// </summary>
        private GridViewScrollViewer _gridMainScrollView;

        /// <summary>
        /// Runs PerformSearch off the UI thread. Start handlers check IsBusy first, so a search
        /// request made while one is running is dropped rather than queued.
        /// </summary>
        System.ComponentModel.BackgroundWorker worker = new BackgroundWorker();
        /// <summary>
        /// Time of the last left press on the search image, compared against on release to tell a
        /// click (under 500 ms) from a hold.
        /// </summary>
        private DateTime downTime;
        /// <summary>
        /// Element that received the last press. The release handler runs a search only when the
        /// release arrives on this same element.
        /// </summary>
        private object downSender = null;
        /// <summary>
        /// Error text from the last failed PerformSearch, prefixed with "ERROR: ".
        /// WorkerRunWorkerCompleted shows it when the worker result is null.
        /// </summary>
        private string workerException = string.Empty;

        /// <summary>
        /// Test-search counterparts of the four fields above. They use the same press, release and
        /// error-text scheme, but start PerformTestSearch from the settings page.
        /// </summary>
        System.ComponentModel.BackgroundWorker testWorker = new BackgroundWorker();
        private DateTime testerDownTime;
        private object testerDownSender = null;
        private string testWorkerException = string.Empty;

        /// <summary>
        /// Rows of the latest PerformSearch, ordered by category. The whole collection is replaced
        /// on each search on the worker thread, and BindSearchResultsToUi reads it later on the UI
        /// thread.
        /// </summary>
        ObservableCollection<SearchResult> SearchResults;
        /// <summary>
        /// Total row count of the last search or test search. Both workers write it on background
        /// threads, and both completion handlers read it to choose the none, one or many message.
        /// </summary>
        private int ResultCount = 0;
        /// <summary>
        /// The search methods take StartTime just before querying, and the completion handlers take
        /// EndTime. Their difference is shown in seconds formatted as "0.00".
        /// </summary>
        private DateTime StartTime;
        private DateTime EndTime;

        /// <summary>
        /// Search definitions bound to GridViewSettings. LoadSettingsInfo rebuilds them, the
        /// category uniqueness check scans them, and BuildXmlFromClass serialises them.
        /// </summary>
        ObservableCollection<SearchClass> SearchCollection;
        /// <summary>
        /// Table names offered by the TableName column's drop-down. The list is built on the first
        /// entry to the settings page and sorted again on every entry.
        /// </summary>
        List<string> SearchTablesCollection;
        /// <summary>
        /// Maps a table name to the first SearchClass configured for it. PerformSearch uses it to
        /// decide whether rows of that table show an image.
        /// </summary>
        Dictionary<string, SearchClass> searchClassDictionary = new Dictionary<string, SearchClass>();

        /// <summary>
        /// Role ids kept in the same order as the cboRole items, so cboRole.SelectedIndex selects
        /// the matching id when saving for a role.
        /// </summary>
        private List<string> RoleListIds;

        /// <summary>
        /// Set by any committed cell edit. It is cleared after a successful save or when the user
        /// declines to save. While it is true, Settings_Click prompts before leaving the settings
        /// page.
        /// </summary>
        bool SaveRequired = false;
        /// <summary>
        /// Set by LoadSecurityInfo. It decides whether the settings link shows and whether
        /// Settings_Click may open the settings page.
        /// </summary>
        bool AllowedToChangeSettings = false;
        /// <summary>
        /// Header attributes of the loaded setup. SaveSearchFile writes them back as attributes of
        /// the Query root, and SearchSaveValue is also the file name the setup is saved under.
        /// </summary>
        string SearchName = string.Empty;
        string SearchSaveValue = string.Empty;
        string SearchLastChanged = string.Empty;
        string SearchChangedBy = string.Empty;

        /// <summary>
        /// Starting values only. The constructor replaces both folders with ones derived from the
        /// executing assembly's location before any assembly resolution uses them.
        /// </summary>
        string SysproBaseDirectory = @"C:\RND700\BASE\";
        string SysproBaseControlsDirectory = @"C:\RND700\BASE\Controls\";

        #endregion Properties

        /// <summary>
        /// The resolver is attached before InitializeComponent, so any assembly load triggered
        /// while the XAML builds the control can already fall back to the derived folders.
        /// </summary>
        public Search()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            _searchViewModel = new SearchViewModel();
            _searchViewModel.PropertyChanged += _searchViewModel_PropertyChanged;

            // Worked example: with the assembly at root\bin\Search.dll, cutting at the last
            // backslash gives root\bin. Its parent plus a backslash gives the base folder root\,
            // and the controls folder becomes root\Controls\.
            SysproBaseDirectory = Assembly.GetExecutingAssembly().Location;
            SysproBaseDirectory = SysproBaseDirectory.Substring(0, SysproBaseDirectory.LastIndexOf(@"\"));
            SysproBaseDirectory = Directory.GetParent(SysproBaseDirectory) + @"\";
            SysproBaseControlsDirectory = SysproBaseDirectory + @"Controls\";

            // The application theme is set before InitializeComponent, so the Telerik controls
            // created from XAML are built with it.
            StyleManager.ApplicationTheme = new Windows8Theme();
            InitializeComponent();

            this.DataContext = _searchViewModel;
            // Handlers for both workers are attached once here. Every start path afterwards only
            // calls RunWorkerAsync with the text to search for.
            worker.DoWork += WorkerDoWork;
            worker.RunWorkerCompleted += WorkerRunWorkerCompleted;

            testWorker.DoWork += testWorker_DoWork;
            testWorker.RunWorkerCompleted += testWorker_RunWorkerCompleted;

            RadDragAndDropManager.ExecutionMode = DragExecutionMode.Preview;
        }

        /// <summary>
        /// Returns the same instance that serves as DataContext, so a host can read or change the
        /// search state directly.
        /// </summary>
        public SearchViewModel ViewModel { get { return _searchViewModel; } }

        #region Event Subscribtions
        /// <summary>
        /// The UI changes whenever one of the view model's properties change.
        /// This method subscribes to the property changed event and performs the required UI changes
        /// </summary>
        /// <param name="sender">The event sender</param>
        /// <param name="e">the event information</param>
        private void _searchViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of UserFilteredSearchCategory matters here. The category filter
            // toolbar sets that property, and rebinding the results grid applies the new filter.
            // Other property names are ignored.
            switch (e.PropertyName)
            {
                case "UserFilteredSearchCategory":
                    BindSearchResultsToUi();
                    break;
            }
        }

        /// <summary>
        /// The Assembly Resolver for the context used to search, as this can be used with a non-XAML namespace, once intialized, instance is self contained.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Returns null on any exception or when no matching file exists, which leaves the
            // runtime's normal load failure in place.
            try
            {
                if (!string.IsNullOrEmpty(SysproBaseDirectory))
                {
                    // Worked example: the request "Telerik.Windows.Controls, Version=...,
                    // Culture=neutral" is cut at the first comma to "Telerik.Windows.Controls". A
                    // name without a comma is used whole.
                    string strTemp = args.Name;
                    if (args.Name.Contains(","))
                    {
                        strTemp = strTemp.Substring(0, strTemp.IndexOf(","));
                    }

                    string assemblypath = string.Empty;
                    // A simple name containing "Telerik" is looked up in the controls folder and
                    // any other name in the base folder, each as the name plus ".dll".
                    if (strTemp.Contains("Telerik"))
                        assemblypath = SysproBaseControlsDirectory + strTemp + ".dll";
                    else
                        assemblypath = SysproBaseDirectory + strTemp + ".dll";

                    if (File.Exists(assemblypath))
                    {
                        return Assembly.LoadFrom(assemblypath);
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// log person clicked down
        /// </summary>
        private void imgSearch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only a real left press is recorded. imgSearch_MouseLeftButtonUp later compares
                // the sender and time against these values.
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                {
                    downSender = sender;
                    downTime = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// log person clicked down
        /// </summary>
        private void imgTestSearch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                {
                    testerDownSender = sender;
                    testerDownTime = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// have person run search by clicking button
        /// </summary>
        private void imgSearch_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A release counts as a click only on the element that recorded the press. A press
                // on one element and a release on another does nothing.
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Released && sender == downSender)
                {
                    // Worked example: a release 300 ms after the press runs the search, while a
                    // release 600 ms after it is treated as a hold and ignored.
                    if ((DateTime.Now - downTime).TotalMilliseconds < 500)
                    {
                        if (!string.IsNullOrEmpty(txtTextBoxSearch.Text))
                        {
                            // The busy indicator turns on here and is turned off by
                            // WorkerRunWorkerCompleted, on success and on error alike.
                            if (!worker.IsBusy)
                            {
                                radBusyIndicator.IsBusy = true;
                                worker.RunWorkerAsync(txtTextBoxSearch.Text);
                            }
                        }
                        else
                        {
                            // An empty box gets focus back instead of starting a search.
                            txtTextBoxSearch.Focus();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// have person run search by clicking button
        /// </summary>
        private void imgTestSearch_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Same click test as imgSearch_MouseLeftButtonUp, against the tester press fields.
                // It starts PerformTestSearch on testWorker with the test box text.
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Released && sender == testerDownSender)
                {
                    if ((DateTime.Now - testerDownTime).TotalMilliseconds < 500)
                    {
                        if (!string.IsNullOrEmpty(txtTestSearch.Text))
                        {
                            if (!testWorker.IsBusy)
                            {
                                radBusyIndicator.IsBusy = true;
                                testWorker.RunWorkerAsync(txtTestSearch.Text);
                            }
                        }
                        else
                        {
                            txtTestSearch.Focus();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Starts a search when the user presses the enter key in the search text box
        /// </summary>
        /// <param name="sender">The event sender</param>
        /// <param name="e">the event information</param>
        private void txtUserEntry_KeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                // The Return key starts the same search as clicking the search image, without the
                // click-timing test.
                if (e.Key == Key.Return)
                {
                    if (!string.IsNullOrEmpty(txtTextBoxSearch.Text))
                    {
                        if (!worker.IsBusy)
                        {
                            radBusyIndicator.IsBusy = true;
                            worker.RunWorkerAsync(txtTextBoxSearch.Text);
                        }
                    }
                    else
                    {
                        txtTextBoxSearch.Focus();
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Loads the user control with information required to make the search happen.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // subscribe once again after an unload, and once only
                AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                // Security loads first because it sets AllowedToChangeSettings, which the next
                // step reads to show or hide the settings link.
                LoadSecurityInfo();

                if (AllowedToChangeSettings == true)
                    lblSetting.Visibility = Visibility.Visible;
                else
                    lblSetting.Visibility = Visibility.Collapsed;

                // Fills Helper.ImpLnkKeywords. An exception here or in LoadSecurityInfo is shown
                // in the info label instead of stopping the load.
                LoadImpLnk();
            }
            catch (Exception ex)
            {
                lblSearchResultsInfo.Content = ex.Message;
                lblSearchResultsInfo.Visibility = Visibility.Visible;
            }
            finally
            {
                // LoadSettingsInfo runs in finally, so the search definitions and user categories
                // load even when the security or keyword query threw.
                LoadSettingsInfo();

                // The queries above run without an explicit Open in this method. The connection is
                // closed once they have all run.
                _searchViewModel.SearchModel.SysproConnection.Close();
            }
        }

        #endregion Event Subscribtions

        /// <summary>
        /// Setting this property switches pages. The two panels are shown and hidden together, and
        /// the link caption swaps between the return-to-search and settings texts.
        /// </summary>
        private bool ShowingSettingsPage
        {
            get { return pnlSettingsPage.Visibility == Visibility.Visible; }
            set
            {
                pnlSettingsPage.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                pnlSearchPage.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
                lblSetting.Content = value ? _searchViewModel.AppStrings.sReturnToSearchLink : _searchViewModel.AppStrings.sSettingsLink;
            }
        }

        /// <summary>
        /// Collapsed unless LoadSecurityInfo granted configuration rights.
        /// </summary>
        private Visibility ShowSettingsButton
        {
            get
            {
                if (AllowedToChangeSettings == false)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        /// <summary>
        /// Switches between the search page and the settings page
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without rights the control is forced back to the search page and nothing else
                // happens.
                if (!AllowedToChangeSettings)
                {
                    ShowingSettingsPage = false;
                    return;
                }

                // Leaving the settings page with unsaved edits first asks Yes, No or Cancel.
                if (ShowingSettingsPage)
                {
                    if (SaveRequired)
                    {
                        MessageBoxResult result = MessageBox.Show(_searchViewModel.AppStrings.sSearchSetupSavePrompt, _searchViewModel.AppStrings.sApplicationTitle, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
                        // Cancel or closing the box keeps the page. No discards the edits by
                        // clearing SaveRequired. Yes saves, but the page stays if SaveRequired is
                        // still true afterwards, which happens when SaveSearchFile returned early
                        // after BuildXmlFromClass rejected a definition.
                        switch (result)
                        {
                            case MessageBoxResult.Cancel: return;
                            case MessageBoxResult.No: SaveRequired = false; break;
                            case MessageBoxResult.Yes: SaveSearch(); if (SaveRequired) return; break;
                            default: return;
                        }
                    }
                }
                else
                {
                    // Entering the settings page reloads the table list and definitions with the
                    // connection open, then sets the grid's new-row caption. The wait cursor
                    // covers these queries.
                    this.Cursor = System.Windows.Input.Cursors.Wait;
                    _searchViewModel.SearchModel.SysproConnection.Open();

                    UpdateSearchTables();
                    LoadSettingsInfo();

                    _searchViewModel.SearchModel.SysproConnection.Close();
                    SetSettingsGridNewRowText();
                    this.Cursor = System.Windows.Input.Cursors.Arrow;
                }

                // The page toggles only after the branch above has finished. Every early return
                // leaves the current page showing.
                ShowingSettingsPage = !ShowingSettingsPage;

            }
            catch (Exception ex)
            {
                // The connection is closed on failure as well, because an exception skips the
                // Close inside the entering branch.
                _searchViewModel.SearchModel.SysproConnection.Close();
                lblSearchResultsInfo.Content = ex.Message;
                lblSearchResultsInfo.Visibility = Visibility.Visible;
            }
            finally
            {
                this.Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Builds the table list once per control, while the field is still null. Names come from
        /// the DdsTables rows of a COMFND query (up to 10000 rows), followed by the CustomFormTable
        /// entries of a COMGET query with FileType CT. Later calls only sort the existing list
        /// again.
        /// </summary>
        private void UpdateSearchTables()
        {
            if (SearchTablesCollection == null)
            {
                SearchTablesCollection = new List<string>();
                XmlDocument xmlTableList = new XmlDocument();
                xmlTableList.LoadXml(_searchViewModel.SearchModel.SysproConnection.SysproInstance.CallBusinessObjectQuery("COMFND", "<Query><TableName>DdsTables</TableName><ReturnRows>10000</ReturnRows><Columns><Column>TableName</Column></Columns></Query>", _searchViewModel.SearchModel.SysproConnection.CompanyId));

                foreach (XmlNode nodeTableList in xmlTableList.SelectNodes("//DdsTables/Row"))
                {
                    // Rows without a TableName element are skipped.
                    string strTableName = nodeTableList.SelectSingleNode("TableName")?.InnerText;
                    if (strTableName != null)
                    {
                        SearchTablesCollection.Add(strTableName);
                    }
                }

                XmlDocument xmlCustomTableList = new XmlDocument();
                xmlCustomTableList.LoadXml(_searchViewModel.SearchModel.SysproConnection.SysproInstance.CallBusinessObjectQuery("COMGET", "<Query><Key><FileType>CT</FileType></Key></Query>", _searchViewModel.SearchModel.SysproConnection.CompanyId));
                XmlNodeList nodeCustomTableForm = xmlCustomTableList.SelectNodes("//Query/CustomFormTables/CustomFormTable");

                foreach (XmlNode nodeCustomTableList in nodeCustomTableForm)
                {
                    if (nodeCustomTableList != null)
                    {
                        SearchTablesCollection.Add(nodeCustomTableList.InnerText);
                    }
                }
            }

            //sort collection
            SearchTablesCollection.Sort();

        }

        /// <summary>
        /// Shares the settings grid's width between its columns, but only when the grid exists and
        /// has more than two columns.
        /// </summary>
        private void GridSettingsMain_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if (!ShowingSettingsPage)
                {
                    if (GridViewSettings != null && GridViewSettings.Columns.Count > 2)
                    {
                        // Worked example: a width of 600 gives 600/3 - 21.5 = 178.5. Since that is
                        // at least 133, the three text columns get 145.5 and the image column gets
                        // 99. A width of 300 gives 78.5 for all four columns.
                        double dblWidth = (e.NewSize.Width / 3) - 21.5;
                        double dblPictWidth = dblWidth;
                        if (dblWidth >= 133)
                        {
                            dblWidth -= 33;
                            dblPictWidth = 99;
                        }
                        colReturnRows.Width = dblWidth;
                        colSearchCategory.Width = dblWidth;
                        colTableName.Width = dblWidth;
                        colDisplayImage.Width = dblPictWidth;
                    }
                }

            }
            catch (Exception ex)
            {
            }

        }

        /// <summary>
        /// Fits the settings grid height to the control minus 115. For example, a height of 500
        /// gives 385. Heights under 115 leave the grid height unchanged.
        /// </summary>
        private void UserControlSearchMain_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if(GridViewSettings != null && GridViewSettings != null) // only act once the settings grid is loaded
                {
                    double dblHeight = e.NewSize.Height;
                    if(dblHeight - 115>= 0)
                    {
                        GridViewSettings.Height = dblHeight - 115;
                    }
                }
            }
            catch(Exception ex) { }
        }

        private void GridViewSettings_AddingNewDataItem(object sender, GridViewAddingNewEventArgs args)
        {
            try
            {
                // A new row starts editing in the first column. It is created with the view
                // model's AppStrings, like the rows LoadSettingsInfo builds.
                GridViewDataControl grid = args.OwnerGridViewItemsControl;
                grid.CurrentColumn = grid.Columns[0];
                args.Cancel = false;
                args.NewObject = new SearchClass(_searchViewModel.AppStrings);
            }
            catch (Exception ex)
            {
            }
            
        }

        private void GridViewSettings_RowEditEnded(object sender, GridViewRowEditEndedEventArgs e)
        {
            try
            {
                RadGridView grid = sender as RadGridView;
                // When an insert or edit ends on the last row while it is selected, another insert
                // begins and focus moves to the first cell, so rows can be entered one after
                // another.
                if (e.EditOperationType != GridViewEditOperationType.None && grid.SelectedItem == e.Row.Item && grid.Items.IndexOf(e.Row.Item) == grid.Items.Count - 1)
                {
                    grid.BeginInsert();
                    e.Row.Cells[0].Focus();
                }
            }
            catch (Exception ex)
            {
            }

        }

        private void GridViewSettings_CellValidating(object sender, GridViewCellValidatingEventArgs e)
        {
            // The connection is opened because the error messages are produced with Translate
            // calls, and it is closed again in finally. The info label is cleared first, so only a
            // fresh exception shows there.
            _searchViewModel.SearchModel.SysproConnection.Open();

            lblSearchResultsInfo.Content = string.Empty;
            lblSearchResultsInfo.Visibility = Visibility.Collapsed;

            try
            {
                if (e.Cell.Column.UniqueName == "SearchCategory")
                {

                    // Worked example: "  Stock " is trimmed and lowered to "stock". Uniqueness is
                    // then compared against the lowered category of every definition, so "STOCK"
                    // in another row conflicts with it.
                    string strSearchCategory = (e.NewValue).ToString().Trim().ToLower();
                    if (strSearchCategory == string.Empty)
                    {
                        e.IsValid = false;
                        e.ErrorMessage = _searchViewModel.SearchModel.SysproConnection.SysproInstance.Translate("The 'Search Category' column cannot be blank.", false);

                    }
                    else
                    {
                        // An existing cell is checked only when its text changed, so a row is not
                        // rejected for matching its own category. A cell with no old value, such
                        // as one in a new row, is always checked.
                        if (e.OldValue != null)
                        {
                            if (e.OldValue.ToString() != e.NewValue.ToString())
                            {
                                foreach (SearchClass theClass in SearchCollection)
                                {
                                    if (!string.IsNullOrEmpty(theClass.SearchCategory) && theClass.SearchCategory.ToLower() == strSearchCategory)
                                    {
                                        e.IsValid = false;
                                        e.ErrorMessage = _searchViewModel.SearchModel.SysproConnection.SysproInstance.Translate("The 'Search Category' column must be unique. Another search already contains the same 'Search Category'.", false);
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            foreach (SearchClass theClass in SearchCollection)
                            {
                                if (!string.IsNullOrEmpty(theClass.SearchCategory) && theClass.SearchCategory.ToLower() == strSearchCategory)
                                {
                                    e.IsValid = false;
                                    e.ErrorMessage = _searchViewModel.SearchModel.SysproConnection.SysproInstance.Translate("The 'Search Category' column must be unique. Another search already contains the same 'Search Category'.", false);
                                    break;
                                }
                            }
                        }
                    }
                }
                // A null table means no selection was made in the drop-down.
                if (e.Cell.Column.UniqueName == "TableName")
                {
                    if (e.NewValue == null)
                    {
                        e.IsValid = false;
                        e.ErrorMessage = _searchViewModel.SearchModel.SysproConnection.SysproInstance.Translate("The 'Table Name' column cannot be blank. Please make a selection.", false);
                    }
                }
                // Return Rows must parse as an int greater than zero. For example, "25" passes,
                // "abc" fails with the must-be-a-number message, and "0" or "-3" fail with the
                // greater-than-zero message.
                if (e.Cell.Column.UniqueName == "DefaultReturnRows")
                {
                    string strReturnsRow = e.NewValue.ToString().Trim();
                    if (strReturnsRow == string.Empty)
                    {

                        e.IsValid = false;
                        e.ErrorMessage = _searchViewModel.SearchModel.SysproConnection.SysproInstance.Translate("The 'Return Rows' column cannot be blank.", false);
                    }
                    else
                    {

                        int intTest = 0;
                        if (!int.TryParse(strReturnsRow, out intTest))
                        {
                            e.IsValid = false;
                            e.ErrorMessage = _searchViewModel.SearchModel.SysproConnection.SysproInstance.Translate("The 'Return Rows' must be a number and must be greater than zero.", false);
                        }
                        else if (intTest <= 0)
                        {
                            e.IsValid = false;
                            e.ErrorMessage = _searchViewModel.SearchModel.SysproConnection.SysproInstance.Translate("The 'Returns Rows' value must be greater zero.", false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                lblSearchResultsInfo.Content = ex.Message;
                lblSearchResultsInfo.Visibility = Visibility.Visible;
            }
            finally
            {
                _searchViewModel.SearchModel.SysproConnection.Close();
            }
        }

        private void GridViewSettings_RowValidating(object sender, GridViewRowValidatingEventArgs e)
        {
            _searchViewModel.SearchModel.SysproConnection.Open();

            lblSearchResultsInfo.Content = string.Empty;
            lblSearchResultsInfo.Visibility = Visibility.Collapsed;

            try
            {
                // Each field is checked on its own and adds its own validation result, so several
                // cells of one row can be marked invalid in a single pass.
                SearchClass theClass = e.Row.DataContext as SearchClass;
                if (string.IsNullOrEmpty(theClass.SearchCategory))
                {
                    //mark the new row cell invalid
                    GridViewCellValidationResult result = new GridViewCellValidationResult();
                    result.PropertyName = "SearchCategory";
                    result.ErrorMessage = _searchViewModel.SearchModel.SysproConnection.SysproInstance.Translate("The 'Search Categrory' column cannot be blank.", false);
                    e.ValidationResults.Add(result);
                    e.IsValid = false;
                }
                if (string.IsNullOrEmpty(theClass.TableName))
                {
                    //mark the new row cell invalid
                    GridViewCellValidationResult result = new GridViewCellValidationResult();
                    result.PropertyName = "TableName";
                    result.ErrorMessage = _searchViewModel.SearchModel.SysproConnection.SysproInstance.Translate("The 'Table Name' column cannot be blank. Please make a selection.", false);
                    e.ValidationResults.Add(result);
                    e.IsValid = false;
                }
                if (string.IsNullOrEmpty(theClass.DefaultReturnRows.ToString()) || theClass.DefaultReturnRows <= 0)
                {
                    //mark the new row cell invalid
                    GridViewCellValidationResult result = new GridViewCellValidationResult();
                    result.PropertyName = "DefaultReturnRows";
                    result.ErrorMessage = _searchViewModel.SearchModel.SysproConnection.SysproInstance.Translate("The 'Returns Rows' is required and must be greater then zero.", false);
                    e.ValidationResults.Add(result);
                    e.IsValid = false;
                }
            }
            catch (Exception ex)
            {
                lblSearchResultsInfo.Content = ex.Message;
                lblSearchResultsInfo.Visibility = Visibility.Visible;
            }
            finally
            {
                _searchViewModel.SearchModel.SysproConnection.Close();
            }
        }

        private void GridViewSettings_CellEditEnded(object sender, GridViewCellEditEndedEventArgs e)
        {
            try
            {
                // Only committed edits count. They enable the Save menu item and set SaveRequired.
                if (e.EditAction == Telerik.Windows.Controls.GridView.GridViewEditAction.Commit)
                {
                    miSave.IsEnabled = true;
                    // Choosing a table for the first time, or changing it, rebuilds that row's
                    // column lists and clears its where expressions through
                    // UpdateColumnConditions. Picking the same table again keeps them.
                    if (e.Cell.Column.UniqueName == "TableName")
                    {
                        SearchClass theClass = e.Cell.DataContext as SearchClass;
                        if (e.OldData == null)
                        {
                            UpdateColumnConditions(theClass);
                        }
                        else
                        {
                            if (e.OldData.ToString() != e.NewData.ToString())
                            {
                                UpdateColumnConditions(theClass);
                            }
                        }
                    }
                    SaveRequired = true;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Toggles the test-search panel, clearing its input and last result every time, whether
        /// the panel opens or closes.
        /// </summary>
        private void miTestSearch_Click(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            lblSearchResultsInfo.Content = string.Empty;
            lblSearchResultsInfo.Visibility = Visibility.Collapsed;

            txtTestSearch.Text = string.Empty;
            lblTestSearchResult.Content = string.Empty;

            try
            {
                if (TestSearchPanel.Visibility == Visibility.Visible)
                {
                    TestSearchPanel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    TestSearchPanel.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                lblSearchResultsInfo.Content = ex.Message;
                lblSearchResultsInfo.Visibility = Visibility.Visible;
            }
        }

        private void miSave_Click(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            try
            {
                // Exceptions from saving, including those rethrown from SaveSearchFile, end up in
                // the info label.
                SaveSearch();
            }
            catch (Exception ex)
            {
                lblSearchResultsInfo.Content = ex.Message;
                lblSearchResultsInfo.Visibility = Visibility.Visible;
            }
        }

        private void miSaveAs_Click(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            try
            {
                GridViewSettings.Focus();
                lblSearchResultsInfo.Content = string.Empty;
                lblSearchResultsInfo.Visibility = Visibility.Collapsed;

                // Opens or closes the save-for panel. The operator and role lists are queried only
                // when either combo has no items yet.
                if (SaveForPanel.Visibility == Visibility.Collapsed)
                {
                    if (cboOperator.HasItems == false || cboRole.HasItems == false)
                        CreateOperatorRoleLists();
                    SaveForPanel.Visibility = Visibility.Visible;
                }
                else
                    SaveForPanel.Visibility = Visibility.Collapsed;

                // The operator option is checked each time the panel toggles, so saving defaults
                // to an operator.
                rbOperator.IsChecked = true;
            }
            catch (Exception ex)
            {
                lblSearchResultsInfo.Content = ex.Message;
                lblSearchResultsInfo.Visibility = Visibility.Visible;
            }
        }

        private void txtTestSearch_KeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Return)
                {
                    if (!string.IsNullOrEmpty(txtTestSearch.Text))
                    {
                        if (!testWorker.IsBusy)
                        {
                            radBusyIndicator.IsBusy = true;
                            // The error text is cleared here and again in testWorker_DoWork, so a
                            // stale error is never shown for a new run.
                            testWorkerException = "";
                            testWorker.RunWorkerAsync(txtTestSearch.Text);
                        }
                    }
                    else
                    {
                        txtTestSearch.Focus();
                    }
                }
            }
            catch (Exception ex)
            {
                testWorkerException = "ERROR: " + ex.Message;
            }
        }

        private void testWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // A non-null result means PerformTestSearch ran to the end; it returns an empty
                // string, not null. A failure arrives as null, with testWorkerException holding
                // the text to show.
                if (e.Result != null)
                {
                    EndTime = DateTime.Now;
                    lblTestSearchResult.Visibility = Visibility.Visible;

                    // Worked example: a ResultCount of 0 shows sSearchResultNone, 1 uses
                    // sFoundResult1, and 8 fills sFoundResultsMany with 8 and the seconds, such as
                    // "2.35".
                    if (ResultCount == 0)
                    {
                        Dispatcher.BeginInvoke(new Action(() => lblTestSearchResult.Content = _searchViewModel.AppStrings.sSearchResultNone));
                    }
                    else
                    {
                        string strFoundResults = (ResultCount == 1 ? _searchViewModel.AppStrings.sFoundResult1 : _searchViewModel.AppStrings.sFoundResultsMany);
                        double secsSearchDuration = (EndTime - StartTime).TotalSeconds;
                        secsSearchDuration += secsSearchDuration == 1 ? 0.01 : 0;

                        Dispatcher.BeginInvoke(new Action(() => lblTestSearchResult.Content = string.Format(strFoundResults, ResultCount, secsSearchDuration.ToString("0.00"))));
                    }

                    Dispatcher.BeginInvoke(new Action(() => radBusyIndicator.IsBusy = false)); //Busy indicator must be in another async action to update the page while stuff is still being done

                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(() => lblTestSearchResult.Content = testWorkerException));
                    Dispatcher.BeginInvoke(new Action(() => lblTestSearchResult.Visibility = Visibility.Visible));
                    Dispatcher.BeginInvoke(new Action(() => radBusyIndicator.IsBusy = false)); //Busy indicator must be in another async action to update the page while stuff is still being done
                }
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() => lblTestSearchResult.Content = ex.Message));
                Dispatcher.BeginInvoke(new Action(() => lblTestSearchResult.Visibility = Visibility.Visible));
                Dispatcher.BeginInvoke(new Action(() => radBusyIndicator.IsBusy = false)); //Busy indicator must be in another async action to update the page while stuff is still being done
            }
        }

        private void testWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                testWorkerException = string.Empty;
                // Runs on the worker thread. Any exception becomes a null result plus an "ERROR: "
                // text for testWorker_RunWorkerCompleted to display.
                e.Result = this.PerformTestSearch(e.Argument.ToString());
            }
            catch (Exception ex)
            {
                testWorkerException = "ERROR: " + ex.Message;
                e.Result = null;
            }
        }

        private void rbOperator_Checked(object sender, RoutedEventArgs e)
        {
            // Only one of the two combos is enabled at a time, chosen by whether the operator
            // option is checked.
            if (rbOperator.IsChecked == true)
            {
                cboOperator.IsEnabled = true;
                cboRole.IsEnabled = false;
            }
            else
            {
                cboOperator.IsEnabled = false;
                cboRole.IsEnabled = true;
            }
        }

        private void btnSaveFor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                lblSearchResultsInfo.Content = string.Empty;
                lblSearchResultsInfo.Visibility = Visibility.Collapsed;
                // The date is stored as yyyy-MM-dd text. SaveSearchFile writes it into the
                // LastChanged attribute, and LoadSettingsInfo parses it back with DateTime.Parse.
                SearchLastChanged = DateTime.Now.ToString("yyyy-MM-dd");
                SearchChangedBy = _searchViewModel.SearchModel.SysproConnection.NetworkUserName;

                if (rbOperator.IsChecked == true)
                {
                    // Worked example: the item "ADMIN - Administrator", built by
                    // CreateOperatorRoleLists as "code - name", has its first "-" at index 6.
                    // Substring(0, 5) then gives "ADMIN", and the save value becomes
                    // "globalsearch_oper_ADMIN".
                    string strOperator = cboOperator.SelectedItem.ToString();
                    strOperator = strOperator.Substring(0, strOperator.IndexOf("-") - 1);
                    SearchSaveValue = "globalsearch_oper_" + strOperator;
                    SearchName = string.Format("Global Search for Operator - {0}", strOperator);
                }
                else
                {
                    // The role id comes from RoleListIds at the selected index, while the setup
                    // name uses the role's description text.
                    string strRole = RoleListIds[cboRole.SelectedIndex];
                    SearchSaveValue = "globalsearch_role_" + strRole;
                    SearchName = string.Format("Global Search for Role - {0}", cboRole.SelectedItem.ToString());
                }

                // SaveSearchFile writes the current definitions under the new SearchSaveValue, so
                // this stores a copy for the chosen operator or role.
                SaveSearchFile();
            }
            catch (Exception ex)
            {
                lblSearchResultsInfo.Content = ex.Message;
                lblSearchResultsInfo.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Starts a drag from a ContentControl. The cue shows the item's data through the source's
        /// own template, and the data item travels inside a DragDropOperation that the drop
        /// handlers read. The query is answered true for every source.
        /// </summary>
        private void OnDragQuery(object sender, DragDropQueryEventArgs e)
        {
            ContentControl sp = e.Options.Source as ContentControl;
            if (e.Options.Status == DragStatus.DragQuery && sp != null)
            {
                FrameworkElement Source = e.Options.Source;

                // Make copy of the item using drag
                DragVisualCue btn = RadDragAndDropManager.GenerateVisualCue(Source);
                btn.HorizontalAlignment = HorizontalAlignment.Left;
                btn.Content = Source.DataContext;
                btn.ContentTemplate = sp.ContentTemplate;
                e.Options.DragCue = btn;
                e.Options.Payload = new DragDropOperation { Payload = Source.DataContext };
            }
            e.QueryResult = true;
            e.Handled = true;
        }

        private void OnDragInfo(object sender, DragDropEventArgs e)
        {
            if (e.Options.Status == DragStatus.DragComplete)
            {
                // When the drag completes, the payload is removed from the ItemsSource list of the
                // items control the drag started in. Together with the insert in OnDropInfo, this
                // moves the item from one list to the other.
                IList Source = ControlExtensions.FindItemsConrolParent(e.Options.Source).ItemsSource as IList;
                DragDropOperation Data = e.Options.Payload as DragDropOperation;
                Source.Remove(Data.Payload);
            }
        }

        private void OnDropInfo(object sender, DragDropEventArgs e)
        {
            var Destination = e.Options.Destination as FrameworkElement;
            // Over an item, the list enters its DropPossible state and its DropCueElement moves to
            // the item's top or bottom edge, depending on the DropPosition that OnDropQuery chose.
            if (e.Options.Status == DragStatus.DropPossible && Destination is ListBoxItem)
            {
                var ParentLIstBox = ControlExtensions.FindItemsConrolParent(Destination) as ListBox;

                VisualStateManager.GoToState(ParentLIstBox, "DropPossible", false);
                var Part = (VisualTreeHelper.GetChild(ParentLIstBox, 0) as FrameworkElement).FindName("DropCueElement") as FrameworkElement;
                DragDropOperation Data = e.Options.Payload as DragDropOperation;
                var Holder = VisualTreeHelper.GetParent(Destination) as UIElement;
                var TopLeft = Destination.TransformToVisual(Holder).Transform(new Point(0, 0));
                var DropCuePosition = Data.DropPosition == DropPosition.Before ? TopLeft.Y : TopLeft.Y + Destination.ActualHeight;
                Part.RenderTransform = new TranslateTransform { Y = DropCuePosition };

                e.Handled = true;
            }
            // Over the list itself, the cue moves below the last item, to the height of the items
            // panel.
            if (e.Options.Status == DragStatus.DropPossible && Destination is ListBox)
            {
                var ParentLIstBox = Destination as ListBox;

                VisualStateManager.GoToState(ParentLIstBox, "DropPossible", false);
                var Part = (VisualTreeHelper.GetChild(ParentLIstBox, 0) as FrameworkElement).FindName("DropCueElement") as FrameworkElement;
                DragDropOperation Data = e.Options.Payload as DragDropOperation;
                var Presenter = VisualTreeHelper.GetChild(ParentLIstBox.GetTemplateChild<FrameworkElement>("ItemsPresenterElement"), 0) as Panel;
                if (Presenter != null)
                {
                    var Height = Presenter.ActualHeight;
                    Part.RenderTransform = new TranslateTransform { Y = Height };
                }
            }
            // Every end state (impossible, cancelled or completed) returns the list to
            // DropImpossible, which ends the drop-cue display.
            if (e.Options.Status == DragStatus.DropImpossible || e.Options.Status == DragStatus.DropCancel || e.Options.Status == DragStatus.DropComplete)
            {
                var SourceLIstBox = Destination as ListBox ?? ControlExtensions.FindItemsConrolParent(e.Options.Destination) as ListBox;
                VisualStateManager.GoToState(SourceLIstBox, "DropImpossible", false);
            }
            // Worked example: dropping After the item at index 2 inserts the payload at index 3
            // and selects it, while dropping Before inserts it at index 2.
            if (e.Options.Status == DragStatus.DropComplete && Destination is ListBoxItem)
            {
                var ParentListBox = ControlExtensions.FindItemsConrolParent(e.Options.Destination) as ListBox;
                var Source = ParentListBox.ItemsSource as IList;
                var DestinationIndex = Source.IndexOf(e.Options.Destination.DataContext);
                DragDropOperation Data = e.Options.Payload as DragDropOperation;
                var TargetIndex = Data.DropPosition == DropPosition.Before ? DestinationIndex : DestinationIndex + 1;
                Source.Insert(TargetIndex, Data.Payload);
                ParentListBox.SelectedIndex = TargetIndex;
            }
            // Dropped on the list itself, the payload is appended and the new last item is
            // selected.
            if (e.Options.Status == DragStatus.DropComplete && Destination is ListBox)
            {
                var ParentLIstBox = Destination as ListBox;
                var Source = ParentLIstBox.ItemsSource as IList;
                DragDropOperation Data = e.Options.Payload as DragDropOperation;
                Source.Add(Data.Payload);
                ParentLIstBox.SelectedIndex = Source.Count - 1;
            }
        }

        private void OnDropQuery(object sender, DragDropQueryEventArgs e)
        {
            var droptarget = e.Options.Destination as FrameworkElement;
            var data = e.Options.Payload as DragDropOperation;

            if (e.Options.Status == DragStatus.DropDestinationQuery && droptarget is ListBoxItem && data != null)
            {
                var DestinationListBox = ControlExtensions.FindItemsConrolParent(droptarget) as ListBox;

                // When source and destination are the same element, the handler returns without
                // setting a query result.
                if (e.Options.Source == e.Options.Destination)
                    return;

                var TopLeft = droptarget.TransformToVisual(this).Transform(new Point(0, 0));
                // Worked example: an item whose top is at Y 100 with height 30 and a drag point at
                // Y 110 is 10 below its top, less than 15, so the drop goes Before it. At Y 120 it
                // goes After.
                var AboveHalfWay = e.Options.CurrentDragPoint.Y - TopLeft.Y < droptarget.ActualHeight / 2;

                data.DropPosition = AboveHalfWay ? DropPosition.Before : DropPosition.After;

                e.QueryResult = true;
                e.Handled = true;

            }
            if (e.Options.Status == DragStatus.DropDestinationQuery && droptarget is ListBox && data != null)
            {
                var DestinationListBox = droptarget as ListBox;
                var source = DestinationListBox.ItemsSource.Cast<object>();

                // A list accepts the drop when it is empty or when its last item is not the
                // dragged item, so dragging a list's last item onto the same list's empty area is
                // refused.
                if (DestinationListBox.ItemsSource != null && (!source.Any() || source.Last() != data.Payload))
                {
                    e.QueryResult = true;
                    e.Handled = true;
                    return;
                }

                e.QueryResult = false;
                e.Handled = true;
            }
        }

        private void UserControlSearchMain_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Detaches the resolver and closes and disposes the connection's instance when the
                // control leaves the tree. UserControl_Loaded attaches the resolver again if the
                // control is loaded again.
                AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
                _searchViewModel?.SearchModel?.SysproConnection?.Close();
                _searchViewModel?.SearchModel?.SysproConnection?.SysproInstance?.DisposeSYSPROInstance();
            }
            catch (Exception ex)
            {
            }
        }


        #region Helper Methods
        private void cboOperator_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // The tooltip repeats the full selected text. An exception, for example when
                // nothing is selected, is ignored.
                cboOperator.ToolTip = cboOperator.SelectedItem.ToString();
            }
            catch (Exception ex)
            {
            }
        }

        private void cboRole_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                cboRole.ToolTip = cboRole.SelectedItem.ToString();
            }
            catch (Exception ex)
            {
            }
        }

        private void LoadSecurityInfo()
        {
            try
            {
                XmlDocument xmlSecurity = new XmlDocument();
                // Queries the GP setup and compares its AllowedToConfigureSearch text, lowered,
                // with "true". For example, "True" grants rights, while "N" or a missing element
                // does not.
                xmlSecurity.LoadXml(_searchViewModel.SearchModel.SysproConnection.SysproInstance.CallBusinessObjectQuery("COMGET", "<Query><Key><FileType>GP</FileType></Key></Query>", _searchViewModel.SearchModel.SysproConnection.CompanyId));

                AllowedToChangeSettings = (xmlSecurity.SelectSingleNode("//Query/AllowedToConfigureSearch")?.InnerText?.ToLower() ?? "false") == bool.TrueString.ToLower();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads the IM text line by line and adds field keywords to the shared
        /// Helper.ImpLnkKeywords dictionary. Failures propagate to UserControl_Loaded.
        /// </summary>
        private void LoadImpLnk()
        {
            try
            {
                var reader = new StringReader(_searchViewModel.SearchModel.SysproConnection.SysproInstance.CallBusinessObjectQuery("COMGET", "<Query><Key><FileType>IM</FileType></Key></Query>", _searchViewModel.SearchModel.SysproConnection.CompanyId));
                using (reader)
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        //validate that the line is in fact a field
                        if (line.Length >= 40 && line[0] != ';' && line[0] != ' ')
                        {
                            // Worked example: a line of at least 40 characters that starts with
                            // "Stock Code" and is followed by padding keeps its first 39
                            // characters, trimmed to "Stock Code", and is stored under the key
                            // "stockcode". Shorter lines, and lines starting with ';' or a space,
                            // are skipped.
                            line = line.Substring(0, 39).TrimEnd();

                            string strSearch = line.Replace(" ", "").ToLower();
                            // The first line for a key wins. Later lines with the same key are
                            // ignored, and keys added by earlier loads remain.
                            if (!Helper.ImpLnkKeywords.ContainsKey(strSearch))
                                Helper.ImpLnkKeywords.Add(strSearch, line);
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs LoadImpLnk on a thread-pool task.
        /// </summary>
        private Task LoadImpLnkAsync()
        {
            return Task.Run(() => LoadImpLnk());
        }

        private void UpdateUiAfterSearch()
        {
            try
            {
                // Rebinds the grid first, then rebuilds the filter toolbar from the categories of
                // the last result. Exceptions are swallowed.
                BindSearchResultsToUi();
                UpdateSearchCategoriesFilterToolbar();
            }
            catch (Exception ex)
            {
            }
        }

        private Task UpdateUiAfterSearchAsync()
        {
            return Task.Run(() => UpdateUiAfterSearch());
        }

        /// <summary>
        /// Bind the search results to the UI based upon the current view model values
        /// </summary>
        private void BindSearchResultsToUi()
        {
            try
            {

                // The grid is hidden when the last search returned no rows.
                GridViewMain.Visibility = SearchResults.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                // The default category shows all rows. Any other category binds a lazy filter over
                // SearchResults that keeps rows whose SearchCategory equals it exactly.
                if (_searchViewModel.UserFilteredSearchCategory == _searchViewModel.DefaultUserSearchCategory)
                {
                    GridViewMain.ItemsSource = SearchResults;
                }
                else
                {
                    GridViewMain.ItemsSource = SearchResults.Where(si => si.SearchCategory == _searchViewModel.UserFilteredSearchCategory);
                }
            }
            catch(Exception ex)
            {
            }
            
        }

        /// <summary>
        /// Update the search results filter toolbar based upon the current view model's values
        /// </summary>
        private void UpdateSearchCategoriesFilterToolbar()
        {
            try
            {

                // The toolbar is cleared and hidden, then rebuilt with one styled radio button per
                // category in the view model, and the first button starts checked.
                tbrFilterSearchCategories.Visibility = Visibility.Collapsed;
                tbrFilterSearchCategories.Items.Clear();
                if (_searchViewModel.SearchResultCategories.Count > 0)
                {
                    tbrFilterSearchCategories.Visibility = Visibility.Visible;
                    foreach (string category in _searchViewModel.SearchResultCategories)
                    {
                        var rbSearchCategory = new System.Windows.Controls.RadioButton() { Content = category, Style = (Style)this.FindResource("stFilterListButton") };
                        tbrFilterSearchCategories.Items.Add(rbSearchCategory);
                    }

                    if (tbrFilterSearchCategories.Items.Count > 0)
                    {
                        ((System.Windows.Controls.RadioButton)tbrFilterSearchCategories.Items[0]).IsChecked = true;
                    }
                }

            }
            catch(Exception ex)
            {
            }
            
        }

        /// <summary>
        /// Collects the table names of the search result categories
        /// </summary>
        /// <param name="XmlSearchResults">SYSPRO Find Xml results</param>
        private void TranslateSearchCategoriesAndColumnNames(XmlDocument XmlSearchResults)
        {
            try
            {
                // Collects the distinct HeaderDetails/TableName values of the result's category
                // nodes into a local set. Exceptions are rethrown to PerformSearch.
                HashSet<string> setTableNamesUsedInUiGrid = new HashSet<string>();
                var results = from XmlNode categoryDetails in XmlSearchResults.DocumentElement.ChildNodes
                                let tableType = categoryDetails.SelectSingleNode("HeaderDetails/TableName")?.InnerText
                                where !setTableNamesUsedInUiGrid.Contains(tableType)
                                select tableType;
                foreach(var result in results)
                {
                    setTableNamesUsedInUiGrid.Add(result);
                }
            }
            catch
            {
                throw;
            }
        }

        public void ShowSysproPopup(string TextToPopup)
        {
            try
            {
                // Raises HyperlinkClicked with the link text; any exception is swallowed.
                HyperlinkClicked(TextToPopup);
            }
            catch (Exception ex)
            {
            }
        }

        #endregion Helper Methods

        #region SYSPRO calls

        private bool PerformSearch(string SearchText)
        {
            try
            {
                // Runs on the worker thread. It queries COMFGB, fills SearchResults and
                // ResultCount, and posts every control change through the Dispatcher, because WPF
                // controls are touched only on their own thread.
                _searchViewModel.SearchModel.SysproConnection.Open();

                Dispatcher.BeginInvoke(new Action(() => lblSearchResultsInfo.Visibility = Visibility.Visible));
                Dispatcher.BeginInvoke(new Action(() => lblSearchResultsInfo.Content = _searchViewModel.AppStrings.sBusyIndicator));

                ResultCount = 0;
                StartTime = DateTime.Now;

                // Worked example: "abc" becomes "*abc*". The value is sent inside CDATA, so
                // characters such as < or & need no escaping.
                string strFindValue = string.Format("*{0}*", SearchText);

                // With the default category no filter is sent. Otherwise the category is
                // XML-escaped into the FilterValue attribute; for example, "A&B" becomes
                // "A&amp;B".
                string strCategory = _searchViewModel.UserRestrictedSearchCategory == _searchViewModel.DefaultUserSearchCategory ?
                                        "" : string.Format("<Filter><Category FilterType=\"S\" FilterValue=\"{0}\"/></Filter>",
                                        SecurityElement.Escape(_searchViewModel.UserRestrictedSearchCategory));
                XmlDocument XmlSearchResults = new XmlDocument();
                string Xml = string.Format("<Query><NoXml>0</NoXml><Value><![CDATA[{0}]]></Value><UsePresentationLength>Y</UsePresentationLength>{1}</Query>", strFindValue, strCategory);
                string results = _searchViewModel.SearchModel.SysproConnection.SysproInstance.CallBusinessObjectQuery("COMFGB", Xml, _searchViewModel.SearchModel.SysproConnection.CompanyId);
                XmlSearchResults.LoadXml(results);
                TranslateSearchCategoriesAndColumnNames(XmlSearchResults);
                // The view model's category list is refreshed on the UI thread from the raw result
                // XML.
                Dispatcher.BeginInvoke(new Action(() => _searchViewModel.UpdateSearchResultCategories(XmlSearchResults.OuterXml)));
                List<SearchResult> querySearchResults = new List<SearchResult>();
                HashSet<string> setTableNamesUsedInUiGrid = new HashSet<string>();
                ResultCount = 0;

                foreach (XmlNode nodeCategoryDetails in XmlSearchResults.DocumentElement.ChildNodes)
                {
                    SearchClass searchClass = null;
                    // Worked example: categories that report 3 and 5 RowsReturned give a
                    // ResultCount of 8. A category node without RowsReturned throws here, which
                    // turns the whole search into an error.
                    ResultCount += int.Parse(nodeCategoryDetails["RowsReturned"].InnerText);
                    string tableType = nodeCategoryDetails.SelectSingleNode("HeaderDetails/TableName")?.InnerText;
                    if (!string.IsNullOrEmpty(tableType))
                    {
                        // The configured SearchClass for this table, if there is one, decides
                        // whether this category's rows show an image.
                        searchClass = GetSearchClassFromDictionary(tableType);

                        if (!setTableNamesUsedInUiGrid.Contains(tableType))
                        {
                            setTableNamesUsedInUiGrid.Add(tableType);
                        }
                    }

                    string strCategoryName = nodeCategoryDetails.SelectSingleNode("Category").InnerText;

                    // Creates one SearchResult per Row element. Each keeps the XML node itself for
                    // rendering and the Image element's text, if any, as its image path.
                    var categoryResults = from XmlNode noderow in nodeCategoryDetails.SelectNodes("Row")
                                  let ptrVal = noderow.SelectSingleNode("Image")?.InnerText
                                  select new SearchResult()
                                  {
                                      SearchCategory = strCategoryName,
                                      TableName = tableType,
                                      ShowImage = searchClass?.DisplayImage == true ? Visibility.Visible : Visibility.Collapsed,
                                      ImagePath = ptrVal,
                                      DataRow = noderow
                                  };
                    querySearchResults.AddRange(categoryResults);
                }

                // Sorting by category groups each category's rows, which lets
                // ShouldShowFloatingHeader collapse repeated consecutive headers. LINQ orderby is
                // stable, so rows inside a category keep their returned order.
                var queryOrderedSearchResults = from si in querySearchResults
                                                orderby si.SearchCategory
                                                select si;

                // The collection is assigned on the worker thread and read only on the UI thread
                // after the worker completes.
                SearchResults = new ObservableCollection<SearchResult>(queryOrderedSearchResults);
                // Passes the table names seen in this result, with the connection, to
                // DdsTablesColumnsCache.UpdateColumns.
                DdsTablesColumnsCache.UpdateColumns(setTableNamesUsedInUiGrid, _searchViewModel.SearchModel.SysproConnection);

                return true;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // The connection is closed even on failure. The exception then reaches
                // WorkerDoWork, which turns it into the error text.
                _searchViewModel.SearchModel.SysproConnection.Close();
            }
        }
        
        private void LoadSettingsInfo()
        {
            try
            {
                // A fresh dictionary on every load, so lookups reflect only the definitions read
                // in this pass.
                searchClassDictionary = new Dictionary<string, SearchClass>();
                XmlDocument xmlLoad = new XmlDocument();
                xmlLoad.LoadXml(_searchViewModel.SearchModel.SysproConnection.SysproInstance.CallBusinessObjectQuery("COMGET", "<Query><Key><FileType>GS</FileType></Key></Query>", _searchViewModel.SearchModel.SysproConnection.CompanyId));
                XmlNode nodeQuery = xmlLoad.SelectSingleNode("//Query");

                SearchName = nodeQuery.Attributes["Name"]?.Value;
                SearchSaveValue = nodeQuery.Attributes["SaveValue"]?.Value;
                SearchLastChanged = nodeQuery.Attributes["LastChanged"]?.Value;
                SearchChangedBy = nodeQuery.Attributes["ChangedBy"]?.Value;

                tbStatus.Text = string.Format(_searchViewModel.AppStrings.sSearchConfigurationInfo, _searchViewModel.SearchModel.SysproConnection.SysproInstance.Translate(SearchName, false));
                // LastChanged must parse as a date. A missing or malformed attribute stops the
                // load here, and the message appears in the info label.
                DateTime dtLastChanged = DateTime.Parse(SearchLastChanged);
                tbStatus1.Text = string.Format(_searchViewModel.AppStrings.sSearchConfigurationChangeInfo, SearchChangedBy, dtLastChanged.ToString("yyyy'-'MM'-'dd"));

                // The table drop-down is bound to SearchTablesCollection, which stays null until
                // the settings page has been entered once.
                colTableName.ItemsSource = SearchTablesCollection;

                XmlNodeList nodeSearch = xmlLoad.SelectNodes("//Query/Search");
                SearchCollection = new ObservableCollection<SearchClass>();

                foreach (XmlNode node in nodeSearch)
                {
                    SearchClass theClass = new SearchClass(_searchViewModel.AppStrings);
                    theClass.SearchCategory = node["Category"]?.InnerText;
                    theClass.TableName = node["TableName"]?.InnerText;
                    // A missing ReturnRows falls back to 0, and a missing DisplayImage falls back
                    // to false.
                    theClass.DefaultReturnRows = int.Parse(node["ReturnRows"]?.InnerText ?? "0");
                    theClass.DisplayImage = bool.Parse(node["DisplayImage"]?.InnerText ?? "false");

                    // The class is registered before its columns load. Only the first definition
                    // for each table name enters the dictionary.
                    AddToSearchClassDictionary(theClass);

                    //DISPLAY COLUMNS
                    XmlNodeList nodeColumns = node.SelectNodes("Columns/Column");
                    // Saved display and order-by columns are added first, in saved order, so they
                    // lead their lists. The table's remaining columns are appended after them, and
                    // names already present are skipped.
                    foreach (XmlNode nodecolumn in nodeColumns)
                    {
                        theClass.DisplayColumns.Add(new SearchDisplayColumns(nodecolumn.InnerText));
                        theClass.ColumnNamesList.Add(nodecolumn.InnerText);
                    }

                    //ORDER BY COLUMNS
                    XmlNodeList nodeOrderByColumns = node.SelectNodes("OrderBy/Column");
                    foreach (XmlNode nodeOrderByColumn in nodeOrderByColumns)
                    {
                        theClass.OrderByColumns.Add(new SearchDisplayColumns(nodeOrderByColumn.InnerText));
                    }

                    XmlDocument XmlCols = new XmlDocument();
                    // Table names containing "+" take the COMGET CC path, which also sets
                    // CustomFormType. Other names query DdsColumns, up to 2000 rows.
                    if (!theClass.TableName.Contains("+"))
                    {
                        XmlCols.LoadXml(_searchViewModel.SearchModel.SysproConnection.SysproInstance.CallBusinessObjectQuery("COMFND", $"<Query><TableName>DdsColumns</TableName><ReturnRows>2000</ReturnRows><Columns><Column>ColumnName</Column></Columns><Where><Expression><Column>TableName</Column><Condition>EQ</Condition><Value>{theClass.TableName}</Value></Expression></Where></Query>", _searchViewModel.SearchModel.SysproConnection.CompanyId));

                        foreach (XmlNode xnColumn in XmlCols.SelectNodes("//DdsColumns/Row"))
                        {
                            if (!theClass.ColumnNamesList.Contains(xnColumn.SelectSingleNode("ColumnName").InnerText))
                            {
                                theClass.DisplayColumns.Add(new SearchDisplayColumns(xnColumn.SelectSingleNode("ColumnName").InnerText));
                                theClass.ColumnNamesList.Add(xnColumn.SelectSingleNode("ColumnName").InnerText);
                            }
                            if (!theClass.OrderByColumns.Any(col => col.ColumnName == xnColumn.SelectSingleNode("ColumnName").InnerText))
                            {
                                theClass.OrderByColumns.Add(new SearchDisplayColumns(xnColumn.SelectSingleNode("ColumnName").InnerText));
                            }
                        }
                    }
                    else
                    {
                        XmlCols.LoadXml(_searchViewModel.SearchModel.SysproConnection.SysproInstance.CallBusinessObjectQuery("COMGET", $"<Query><Key><Filetype>CC</Filetype><FileName>{theClass.TableName}</FileName></Key></Query>", _searchViewModel.SearchModel.SysproConnection.CompanyId));
                        theClass.CustomFormType = XmlCols.SelectSingleNode("//Query/CustomFormType").InnerText;

                        foreach (XmlNode xnColumn in XmlCols.SelectNodes("//Query/CustomFormColumns/CustomFormColumn"))
                        {
                            if (!theClass.ColumnNamesList.Contains(xnColumn.InnerText))
                            {
                                theClass.DisplayColumns.Add(new SearchDisplayColumns(xnColumn.InnerText));
                                theClass.ColumnNamesList.Add(xnColumn.InnerText);
                            }

                            if (!theClass.OrderByColumns.Any(col => col.ColumnName == xnColumn.InnerText))
                            {
                                theClass.OrderByColumns.Add(new SearchDisplayColumns(xnColumn.InnerText));
                            }
                        }
                    }


                    // Marks the saved display and order-by columns as selected. Each saved name
                    // was added to its list above, so First always finds it.
                    foreach (XmlNode xnColumns in nodeColumns)
                    {
                        theClass.DisplayColumns.Where(item => item.ColumnName == xnColumns.InnerText).First().IsSelected = true;
                    }
                    foreach (XmlNode xnOrderByColumns in nodeOrderByColumns)
                    {
                        theClass.OrderByColumns.Where(item => item.ColumnName == xnOrderByColumns.InnerText).First().IsSelected = true;
                    }

                    //Where Expressions

                    XmlNodeList nodeExpressions = node.SelectNodes("Where/Expression");
                    // Copies each saved expression part that is present. Absent elements leave the
                    // Expression's own defaults.
                    foreach (XmlNode nodexpression in nodeExpressions)
                    {
                        Expression xpression = new Expression();

                        if (nodexpression.SelectSingleNode("AndOr") != null)
                            xpression.AndOr = nodexpression.SelectSingleNode("AndOr").InnerText;
                        if (nodexpression.SelectSingleNode("OpenBracket") != null)
                            xpression.OpenBracket = nodexpression.SelectSingleNode("OpenBracket").InnerText;
                        if (nodexpression.SelectSingleNode("Column") != null)
                            xpression.Column = nodexpression.SelectSingleNode("Column").InnerText;
                        if (nodexpression.SelectSingleNode("Condition") != null)
                            xpression.Condition = nodexpression.SelectSingleNode("Condition").InnerText;
                        if (nodexpression.SelectSingleNode("Value") != null)
                            xpression.ConditionValue = nodexpression.SelectSingleNode("Value").InnerText;
                        if (nodexpression.SelectSingleNode("CloseBracket") != null)
                            xpression.CloseBracket = nodexpression.SelectSingleNode("CloseBracket").InnerText;

                        theClass.WhereExpressions.Add(xpression);
                    }

                    SearchCollection.Add(theClass);
                }

                GridViewSettings.ItemsSource = SearchCollection;
                // Grid selection is kept independent of the collection's current item. The first
                // definition, if any, becomes the grid's current item.
                GridViewSettings.IsSynchronizedWithCurrentItem = false;
                if (SearchCollection.Count > 0)
                {
                    GridViewSettings.CurrentItem = SearchCollection.First();
                }

                //update the uers search categories in the view model
                _searchViewModel.UpdateUserSearchCategories(SearchCollection);
            }
            catch (Exception ex)
            {
          
                lblSearchResultsInfo.Content = ex.Message; 
                lblSearchResultsInfo.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Resets one definition after its table changes. Its display, name and order-by lists are
        /// refilled with every column of the new table, none selected, and its where expressions
        /// are cleared, since they name columns of the earlier table.
        /// </summary>
        private void UpdateColumnConditions(SearchClass SearchItem)
        {
            try
            {
                _searchViewModel.SearchModel.SysproConnection.Open();

                // A definition that is not in SearchCollection is left untouched. The connection
                // is still opened and closed.
                int intIndex = SearchCollection.IndexOf(SearchItem);
                if (intIndex >= 0)
                {
                    SearchClass theClass = SearchCollection[intIndex];
                    theClass.DisplayColumns.Clear();
                    theClass.ColumnNamesList.Clear();
                    theClass.OrderByColumns.Clear();

                    XmlDocument XmlCols = new XmlDocument();
                    if (!SearchItem.TableName.Contains("+"))
                    {
                        XmlCols.LoadXml(_searchViewModel.SearchModel.SysproConnection.SysproInstance.CallBusinessObjectQuery("COMFND", $"<Query><TableName>DdsColumns</TableName><ReturnRows>2000</ReturnRows><Columns><Column>ColumnName</Column></Columns><Where><Expression><Column>TableName</Column><Condition>EQ</Condition><Value>{SearchItem.TableName}</Value></Expression></Where></Query>", _searchViewModel.SearchModel.SysproConnection.CompanyId));

                        foreach (XmlNode xnColumn in XmlCols.SelectNodes("//DdsColumns/Row"))
                        {
                            theClass.DisplayColumns.Add(new SearchDisplayColumns(xnColumn.SelectSingleNode("ColumnName").InnerText));
                            theClass.ColumnNamesList.Add(xnColumn.SelectSingleNode("ColumnName").InnerText);
                            theClass.OrderByColumns.Add(new SearchDisplayColumns(xnColumn.SelectSingleNode("ColumnName").InnerText));
                        }
                    }
                    else
                    {
                        XmlCols = new XmlDocument();
                        XmlCols.LoadXml(_searchViewModel.SearchModel.SysproConnection.SysproInstance.CallBusinessObjectQuery("COMGET", $"<Query><Key><Filetype>CC</Filetype><FileName>{SearchItem.TableName}</FileName></Key></Query>", _searchViewModel.SearchModel.SysproConnection.CompanyId));
                        theClass.CustomFormType = XmlCols.SelectSingleNode("//Query/CustomFormType").InnerText;

                        foreach (XmlNode xnColumn in XmlCols.SelectNodes("//Query/CustomFormColumns/CustomFormColumn"))
                        {
                            theClass.DisplayColumns.Add(new SearchDisplayColumns(xnColumn.InnerText));
                            theClass.ColumnNamesList.Add(xnColumn.InnerText);
                            theClass.OrderByColumns.Add(new SearchDisplayColumns(xnColumn.InnerText));
                        }
                    }

                    theClass.WhereExpressions.Clear();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                _searchViewModel.SearchModel.SysproConnection.Close();
            }
        }

        /// <summary>
        /// Test run: saves the current, possibly unsaved, definitions as a temporary GT setup,
        /// searches with that file, counts the rows, then deletes the setup. It returns an empty
        /// string, and the count is left in ResultCount.
        /// </summary>
        private string PerformTestSearch(string SearchText)
        {
            string strResults = string.Empty;
            string strSetupFileName = string.Empty;
            try
            {
                _searchViewModel.SearchModel.SysproConnection.Open();
                ResultCount = 0;

                // The same body BuildXmlFromClass produces for a real save, but with no header
                // attributes on Query.
                StringBuilder sbFullSearchText = new StringBuilder("<Query>");
                BuildXmlFromClass(sbFullSearchText);
                sbFullSearchText.AppendLine("</Query>");

                XmlDocument XmlSaveResults = new XmlDocument();
                string SetupXml = "<SetupComset><Parameters><FileType>GT</FileType></Parameters></SetupComset>";
                string SaveResults = _searchViewModel.SearchModel.SysproConnection.SysproInstance.CallBusinessObjectUpdate("COMSET", sbFullSearchText.ToString(), SetupXml, _searchViewModel.SearchModel.SysproConnection.CompanyId);
                XmlSaveResults.LoadXml(SaveResults);
                // Worked example: a returned FileName of folder\name.xml becomes "name" after
                // cutting at the last backslash and the first dot. The search then names
                // "name.xml" as its setup file.
                strSetupFileName = XmlSaveResults.SelectSingleNode("//SetupComset/Item/FileName").InnerText;
                strSetupFileName = strSetupFileName.Substring(strSetupFileName.LastIndexOf(@"\") + 1);
                strSetupFileName = strSetupFileName.Substring(0, strSetupFileName.IndexOf("."));


                string strFindValue = string.Format("*{0}*", SearchText);

                StartTime = DateTime.Now;

                XmlDocument XmlSearchResults = new XmlDocument();
                string Xml = $"<Query><NoXml>0</NoXml><Value><![CDATA[{strFindValue}]]></Value><FileName>{strSetupFileName}.xml</FileName></Query>";
                string results = _searchViewModel.SearchModel.SysproConnection.SysproInstance.CallBusinessObjectQuery("COMFGB", Xml, _searchViewModel.SearchModel.SysproConnection.CompanyId);
                XmlSearchResults.LoadXml(results);

                //Total up the number of returned results using LINQ
                ResultCount = XmlSearchResults.DocumentElement.ChildNodes.Cast<XmlNode>().Sum(node =>
                {
                    try
                    {
                        // A category node without a parsable RowsReturned counts as 0 here, so it
                        // adds nothing to the total instead of failing the test.
                        return int.Parse(node["RowsReturned"]?.InnerText);
                    }
                    catch (Exception)
                    {
                        return 0;
                    }
                });

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                try
                {

                    // The temporary setup is deleted only if it was created. Errors from the
                    // delete are ignored, and the connection is closed regardless.
                    if (!string.IsNullOrEmpty(strSetupFileName))
                    {
                        _searchViewModel.SearchModel.SysproConnection.SysproInstance.CallBusinessObjectDelete("COMSET", "", "<SetupComset><Parameters><FileType>GT</FileType><FileName>" + strSetupFileName + "</FileName></Parameters></SetupComset>", _searchViewModel.SearchModel.SysproConnection.CompanyId);
                    }
                }
                catch (Exception ex)
                {
                    //do nothing
                }
                finally
                {
                    _searchViewModel.SearchModel.SysproConnection.Close();
                }
            }

            return strResults;
        }

        /// <summary>
        /// Appends one Search element per definition that has a category; rows without one are left
        /// out. It throws a translated message when a definition has no selected display column,
        /// which aborts both save and test.
        /// </summary>
        private void BuildXmlFromClass(StringBuilder globalSearch)
        {
            try
            {
               

                foreach (var theClass in SearchCollection)
                {
                    if (!string.IsNullOrEmpty(theClass.SearchCategory))
                    {
                        globalSearch.AppendLine("<Search>"); //Start Search
                        // Category, table, row limit and image flag are written inside CDATA,
                        // while column names and expression parts other than Value are written as
                        // plain text.
                        globalSearch.AppendLine($"<Category><![CDATA[{theClass.SearchCategory}]]></Category>"); //<Category>InvMaster</Category> 
                        globalSearch.AppendLine($"<TableName><![CDATA[{theClass.TableName}]]></TableName>"); //<TableName>InvMaster</TableName>
                        globalSearch.AppendLine($"<ReturnRows><![CDATA[{theClass.DefaultReturnRows.ToString()}]]></ReturnRows>"); //<ReturnRows>100</ReturnRows> 
                        globalSearch.AppendLine($"<DisplayImage><![CDATA[{theClass.DisplayImage}]]></DisplayImage>"); //<DisplayImage>False</DisplayImage>

                        if (theClass.DisplayColumns.LongCount(item => item.IsSelected) == 0)
                            throw new Exception(_searchViewModel.SearchModel.SysproConnection.SysproInstance.Translate(string.Format("No columns have been defined for the Search Category '{0}'.", theClass.SearchCategory), false));

                        globalSearch.AppendLine("<Columns>");  //Start Columns
                        foreach (SearchDisplayColumns column in theClass.DisplayColumns.Where(item => item.IsSelected))
                        {
                            globalSearch.AppendLine(string.Format("<Column>{0}</Column>", column.ColumnName)); //<Column>StockCodeDiscription</Column> 
                        }
                        // When the table has a column named invoice, selected or not, the
                        // Customer, DocumentType and Supplier columns are also requested if they
                        // exist but are unselected, matched case-insensitively. Selected ones were
                        // already written above, so none appears twice.
                        if (theClass.DisplayColumns.Any(item => item.ColumnName.Equals("invoice", StringComparison.InvariantCultureIgnoreCase)))
                        {
                            if (theClass.DisplayColumns.Any(item => item.ColumnName.Equals("customer", StringComparison.InvariantCultureIgnoreCase) && !item.IsSelected))
                            {
                                {
                                    globalSearch.AppendLine("<Column>Customer</Column>");
                                }
                            }

                            if (theClass.DisplayColumns.Any(item => item.ColumnName.Equals("documenttype", StringComparison.InvariantCultureIgnoreCase) && !item.IsSelected))
                            {
                                {
                                    globalSearch.AppendLine("<Column>DocumentType</Column>");
                                }
                            }

                            if (theClass.DisplayColumns.Any(item => item.ColumnName.Equals("supplier", StringComparison.InvariantCultureIgnoreCase) && !item.IsSelected))
                            {
                                {
                                    globalSearch.AppendLine("<Column>Supplier</Column>");
                                }
                            }
                        }

                        globalSearch.AppendLine("</Columns>"); //End Columns
                        globalSearch.AppendLine("<Where>"); //Start Where
                        foreach (Expression exp in theClass.WhereExpressions)
                        {
                            // Expressions whose six parts are all empty, such as blank grid rows,
                            // are skipped.
                            if (!string.IsNullOrEmpty(exp.AndOr) || !string.IsNullOrEmpty(exp.OpenBracket) ||
                                !string.IsNullOrEmpty(exp.Column) || !string.IsNullOrEmpty(exp.Condition) ||
                                !string.IsNullOrEmpty(exp.ConditionValue) || !string.IsNullOrEmpty(exp.CloseBracket))
                            {
                                globalSearch.AppendLine("<Expression>");
                                globalSearch.AppendLine($"<AndOr>{exp.AndOr}</AndOr>");
                                globalSearch.AppendLine($"<OpenBracket>{exp.OpenBracket}</OpenBracket>");
                                globalSearch.AppendLine($"<Column>{exp.Column}</Column>");
                                globalSearch.AppendLine($"<Condition>{exp.Condition}</Condition>");
                                globalSearch.AppendLine("<Value><![CDATA[" + exp.ConditionValue + "]]></Value>");
                                globalSearch.AppendLine($"<CloseBracket>{exp.CloseBracket}</CloseBracket>");
                                globalSearch.AppendLine("</Expression>");
                            }
                        }
                        globalSearch.AppendLine("</Where>"); //End Where
                        globalSearch.AppendLine("<OrderBy>"); //Start Order By
                        // Only selected order-by columns are written. An empty OrderBy element is
                        // still emitted when none are selected.
                        foreach (SearchDisplayColumns column in theClass.OrderByColumns.Where(item => item.IsSelected))
                        {
                            globalSearch.AppendLine(string.Format("<Column>{0}</Column>", column.ColumnName)); //<Column>StockCode</Column>
                        }
                        globalSearch.AppendLine("</OrderBy>"); //End Order By
                        globalSearch.AppendLine("</Search>"); //End Search
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Writes the complete setup under SearchSaveValue through COMSET with FileType GS, then
        /// reloads it. Exceptions other than a rejected definition propagate to the caller.
        /// </summary>
        private void SaveSearchFile()
        {
            try
            {
                // Move off the current cell so a pending edit is committed
                try
                {
                    GridViewCellInfo currentCell = GridViewSettings.CurrentCellInfo;
                    if (currentCell != null && currentCell.Column != null)
                    {
                        // The category and table cells move to Return Rows, and Return Rows moves
                        // to Category. Cells in other columns stay where they are.
                        if (currentCell.Column.UniqueName == "SearchCategory")
                        {
                            GridViewSettings.CurrentCellInfo = new GridViewCellInfo(currentCell.Item, GridViewSettings.Columns["DefaultReturnRows"]);
                            GridViewSettings.Focus();
                        }
                        else if (currentCell.Column.UniqueName == "TableName")
                        {
                            GridViewSettings.CurrentCellInfo = new GridViewCellInfo(currentCell.Item, GridViewSettings.Columns["DefaultReturnRows"]);
                            GridViewSettings.Focus();
                        }
                        else if (currentCell.Column.UniqueName == "DefaultReturnRows")
                        {
                            GridViewSettings.CurrentCellInfo = new GridViewCellInfo(currentCell.Item, GridViewSettings.Columns["SearchCategory"]);
                            GridViewSettings.Focus();
                        }
                    }
                }
                catch (Exception)
                {
                }

                _searchViewModel.SearchModel.SysproConnection.Open();

                StringBuilder globalSearch;

                globalSearch = new StringBuilder("<Query ");
                {
                    // The user name, save value and name are XML-escaped for the single-quoted
                    // attributes. LastChanged is written as its yyyy-MM-dd text.
                    globalSearch.Append($"ChangedBy='{SecurityElement.Escape(_searchViewModel.SearchModel.SysproConnection.NetworkUserName)}' ");
                    globalSearch.Append($"LastChanged='{SearchLastChanged}' ");
                    globalSearch.Append($"SaveValue='{SecurityElement.Escape(SearchSaveValue)}' ");
                    globalSearch.Append($"Name='{SecurityElement.Escape(SearchName)}' ");
                    globalSearch.Append(">");
                }

                try
                {
                    BuildXmlFromClass(globalSearch);
                }
                catch (Exception ex)
                {
                    // A rejected definition shows its message and returns. SaveRequired stays set,
                    // and the finally block still closes the connection.
                    MessageBox.Show(ex.Message, _searchViewModel.SearchModel.SysproConnection.SysproInstance.Translate("Save Cancelled", true), 
                        MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                    return;
                }

                globalSearch.AppendLine("</Query>");

                string SaveResults = _searchViewModel.SearchModel.SysproConnection.SysproInstance.CallBusinessObjectUpdate("COMSET", globalSearch.ToString(), string.Format("<SetupComset><Parameters><FileType>GS</FileType><FileName>{0}</FileName></Parameters></SetupComset>", SearchSaveValue), _searchViewModel.SearchModel.SysproConnection.CompanyId);

                MessageBox.Show(_searchViewModel.SearchModel.SysproConnection.SysproInstance.Translate("The global search has successfully been saved.", false), "Save Successful", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);

                // Reloading after the save brings the grid and the user categories in line with
                // what was stored, and only then is the change flag cleared.
                LoadSettingsInfo();
                SaveRequired = false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                _searchViewModel.SearchModel.SysproConnection.Close();
            }
        }

        /// <summary>
        /// Fills both save-for combos. Operators whose code starts with "__" are skipped, and the
        /// others are listed as "code - name", which btnSaveFor_Click splits apart again. Roles are
        /// listed by description.
        /// </summary>
        private void CreateOperatorRoleLists()
        {
            try
            {
                _searchViewModel.SearchModel.SysproConnection.Open();
                XmlDocument xmlInfo = new XmlDocument();

                cboOperator.Items.Clear();
                xmlInfo.LoadXml(_searchViewModel.SearchModel.SysproConnection.SysproInstance.CallBusinessObjectQuery("COMFND", "<Query><TableName>AdmOperator</TableName><ReturnRows>99999</ReturnRows><Columns><Column>Operator</Column><Column>Name</Column></Columns></Query>", _searchViewModel.SearchModel.SysproConnection.CompanyId));
                foreach (XmlNode node in xmlInfo.SelectNodes("//AdmOperator/Row"))
                {
                    if (!node.SelectSingleNode("Operator").InnerText.StartsWith("__"))
                    {
                        cboOperator.Items.Add(node.SelectSingleNode("Operator").InnerText + " - " + node.SelectSingleNode("Name").InnerText);
                    }
                }

                cboOperator.SelectedIndex = 0;

                XmlDocument xmlRoleInfo = new XmlDocument();
                xmlRoleInfo.LoadXml(_searchViewModel.SearchModel.SysproConnection.SysproInstance.CallBusinessObjectQuery("COMFND", "<Query><TableName>AdmRole</TableName><ReturnRows>99999</ReturnRows><Columns><Column>Role</Column><Column>Description</Column></Columns></Query>", _searchViewModel.SearchModel.SysproConnection.CompanyId));
                XmlNodeList nodeRoleList = xmlRoleInfo.SelectNodes("//AdmRole/Row");
                // RoleListIds is rebuilt alongside the role combo, so their indexes stay aligned.
                RoleListIds = new List<string>();
                cboRole.Items.Clear();

                foreach (XmlNode node in nodeRoleList)
                {
                    cboRole.Items.Add(node.SelectSingleNode("Description").InnerText);
                    RoleListIds.Add(node.SelectSingleNode("Role").InnerText);
                }

                cboRole.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            finally
            {
                _searchViewModel.SearchModel.SysproConnection.Close();
            }
        }

        private void SaveSearch()
        {
            try
            {
                GridViewSettings.Focus();
                lblSearchResultsInfo.Content = string.Empty;
                lblSearchResultsInfo.Visibility = Visibility.Collapsed;

                SearchLastChanged = DateTime.Now.ToString("yyyy-MM-dd");
                SearchChangedBy = _searchViewModel.SearchModel.SysproConnection.NetworkUserName;

                // The "_system" value is mapped to a named setup before saving: SaveValue
                // "_system" is saved as "globalsearch_system" with the name "System-wide Global
                // Search". Any other value is saved under itself.
                if (SearchSaveValue == "_system")
                {
                    SearchSaveValue = "globalsearch_system";
                    SearchName = "System-wide Global Search";
                }

                SaveSearchFile();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion SYSPRO calls

        private void AddToSearchClassDictionary(SearchClass theClass)
        {
            // Null classes and classes without a table name are ignored. A table that is already
            // present keeps its first class.
            if (searchClassDictionary == null || theClass == null) { return; }
            if (string.IsNullOrEmpty(theClass.TableName)) { return; }

            SearchClass existingClass;
            if (searchClassDictionary.TryGetValue(theClass.TableName, out existingClass) == true)
            {
                return;
            }

            try
            {
                searchClassDictionary.Add(theClass.TableName, theClass);
            }
            catch (Exception)
            {
            }
        }

        private SearchClass GetSearchClassFromDictionary(string key)
        {
            // Returns the class for a table name, or null for an empty key or a table that was
            // never registered.
            if (false == string.IsNullOrEmpty(key))
            {
                SearchClass existingClass;
                if (searchClassDictionary.TryGetValue(key, out existingClass) == true)
                {
                    try
                    {
                        return existingClass;
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }
            return null;
        }

        #region Category Filters

        private void tbrFilterSearchCategories_ItemChecked(object sender, RoutedEventArgs e)
        {
            try
            {

                // Unchecks every other radio button in the toolbar, so only the one just checked
                // stays checked.
                if (e.OriginalSource is System.Windows.Controls.RadioButton == true)
                {
                    foreach (var toolBarItem in tbrFilterSearchCategories.Items)
                    {
                        if (toolBarItem is System.Windows.Controls.RadioButton == true)
                        {
                            if (toolBarItem != e.OriginalSource)
                            {
                                ((System.Windows.Controls.RadioButton)toolBarItem).IsChecked = false;
                            }
                            else
                            {
                                // When the checked button sits in the overflow panel, the overflow
                                // toggle's border is drawn with the inactive-text brush. Otherwise
                                // that border is transparent.
                                bool isItemInOverflowPanel = ToolBar.GetIsOverflowItem(toolBarItem as DependencyObject);
                                ToggleButton overflowButton = tbrFilterSearchCategories.Template.FindName(@"OverflowToggleButton", tbrFilterSearchCategories) as ToggleButton;
                                if (overflowButton != null)
                                {
                                    var overflowButtonBorder = overflowButton.GetTemplateChild<Border>("bdrOverflowToggleButton");
                                    overflowButtonBorder.BorderBrush =
                                        this.FindResource(isItemInOverflowPanel
                                            ? @"brFilterListButtonInactiveText"
                                            : "brTransparent") as Brush;
                                }

                                string newCaption = ((System.Windows.Controls.RadioButton)toolBarItem).Content.ToString();
                                // The caption is mapped back to a category and stored.
                                // _searchViewModel_PropertyChanged rebinds the grid when a change
                                // to this property is raised.
                                _searchViewModel.UserFilteredSearchCategory = _searchViewModel.GetSearchCategoryFromCaption(newCaption);
                            }
                        }
                    }
                }
            }
            catch
            {

            }
        }

        private void tbrFilterSearchCategories_LayoutUpdated(object sender, EventArgs e)
        {
            try
            {

                // After each layout pass, the overflow toggle shows only when items overflow, and
                // its border marker is refreshed for the checked button.
                ToggleButton overflowButton = tbrFilterSearchCategories.Template.FindName(@"OverflowToggleButton", tbrFilterSearchCategories) as ToggleButton;
                if (overflowButton != null)
                {
                    overflowButton.Visibility = tbrFilterSearchCategories.HasOverflowItems
                                                    ? Visibility.Visible
                                                    : Visibility.Collapsed;
                }
                foreach (var toolBarItem in tbrFilterSearchCategories.Items)
                {
                    if (toolBarItem is System.Windows.Controls.RadioButton == true
                        && ((System.Windows.Controls.RadioButton)toolBarItem).IsChecked == true)
                    {
                        bool isItemInOverflowPanel = ToolBar.GetIsOverflowItem(toolBarItem as DependencyObject);
                        var overflowButtonBorder = overflowButton.GetTemplateChild<Border>("bdrOverflowToggleButton");
                        overflowButtonBorder.BorderBrush =
                            this.FindResource(isItemInOverflowPanel && overflowButton != null
                                ? @"brFilterListButtonInactiveText"
                                : "brTransparent") as Brush;

                        break;
                    }
                }
            }
            catch
            {

            }

        }

        #endregion Category Filters

        #region Using Telerik GridView

        private void UserControlSearchMain_Initialized(object sender, EventArgs e)
        {
            // Copies colours, fonts and sizes from this control's resources into the Telerik
            // Windows8 palette. FontSizeS receives the same default size as FontSize.
            Telerik.Windows.Controls.Windows8Palette.Palette.MainColor = (System.Windows.Media.Color)this.FindResource("colWindowBackground");
            Telerik.Windows.Controls.Windows8Palette.Palette.AccentColor = (System.Windows.Media.Color)this.FindResource("colControlHighlightBackground");
            Telerik.Windows.Controls.Windows8Palette.Palette.FontFamily = (System.Windows.Media.FontFamily)this.FindResource("ffDefault");
            Telerik.Windows.Controls.Windows8Palette.Palette.FontFamilyLight = (System.Windows.Media.FontFamily)this.FindResource("ffDefaultLight");
            Telerik.Windows.Controls.Windows8Palette.Palette.FontFamilyStrong = (System.Windows.Media.FontFamily)this.FindResource("ffDefaultStrong");
            Telerik.Windows.Controls.Windows8Palette.Palette.FontSize = (double)this.FindResource("fsDefault");
            Telerik.Windows.Controls.Windows8Palette.Palette.FontSizeS = (double)this.FindResource("fsDefault");
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Visibility is decided first, and the header is then positioned only if it ended up
            // visible.
            bdrFloatingHeader.Visibility = ShouldShowFloatingHeader() ? Visibility.Visible : Visibility.Collapsed;
            UpdateFixedHeaderPosition(ignoreVisibility: false);
        }

        private void GridViewMain_DataLoaded(object sender, EventArgs e)
        {
            try
            {
                // On new data, the grid may be prettified again, scrolls back to the first row,
                // and hooks its scroll viewer if that has not happened yet.
                _hasResultsGridBeenPrettified = false;
                GridViewMain.ScrollIndexIntoView(0);
                HookScrollbarEvents();
            }
            catch (Exception ex)
            {
            }
        }

        private void HookScrollbarEvents()
        {
            // The scroll viewer is looked up only once. If it is not yet in the visual tree, the
            // lookup is tried again on the next data load.
            if (_gridMainScrollView == null)
            {
                _gridMainScrollView = GridViewMain.ChildrenOfType<GridViewScrollViewer>().FirstOrDefault();

                if (_gridMainScrollView != null)
                    _gridMainScrollView.ScrollChanged += ScrollViewer_ScrollChanged;
            }
        }

        private void UpdateFixedHeaderPosition(bool ignoreVisibility)
        {
            try
            {
                // Passing ignoreVisibility true positions the header even while it is hidden.
                if (!ignoreVisibility && bdrFloatingHeader.Visibility != Visibility.Visible)
                    return;

                // The row with the smallest Y relative to GridMain is treated as the top visible
                // row. With no rows, or no category header in that row, nothing moves.
                GridViewRow topVisibleRow = GridViewMain.ChildrenOfType<GridViewRow>()
                                .OrderBy(gridRow => gridRow.TranslatePoint(new Point(0, 0), GridMain).Y)
                                .DefaultIfEmpty(null)
                                .First();
                if (topVisibleRow == null)
                    return;

                TextBlock tbSearchCategoryHeaderInTopVisibleRow = topVisibleRow.ChildrenOfType<TextBlock>()
                                .Where(tb => tb.Name == "tbSearchCategoryHeader")
                                .DefaultIfEmpty(null)
                                .First();
                if (tbSearchCategoryHeaderInTopVisibleRow == null)
                    return;

                Point topLeftOfGridMainViewport = _gridMainScrollView.TranslatePoint(new Point(0, 0), GridMain);
                Point topLeftOfSearchCategoryHeaderInGridMain = tbSearchCategoryHeaderInTopVisibleRow.TranslatePoint(new Point(0, 0), GridMain);
                Point topLeftOfSearchCategoryHeaderInTopVisibleRow = tbSearchCategoryHeaderInTopVisibleRow.TranslatePoint(new Point(0, 0), topVisibleRow);

                bdrFloatingHeader.BorderBrush = GridViewMain.Background;
                // The header's margin places it at the viewport's top-left. The left border pushes
                // its text across to the row header's X, clamped at zero; for example, a viewport
                // at X 10 and a header at X 25 give a left border of 15. The top border is the
                // header's Y inside its row minus the viewport's Y, clamped at zero, plus 1.
                bdrFloatingHeader.Margin = new Thickness(topLeftOfGridMainViewport.X, topLeftOfGridMainViewport.Y, 16, 0);
                bdrFloatingHeader.BorderThickness = new Thickness(
                    Math.Max(topLeftOfSearchCategoryHeaderInGridMain.X - bdrFloatingHeader.Margin.Left, 0), // Left
                    Math.Max(topLeftOfSearchCategoryHeaderInTopVisibleRow.Y - topLeftOfGridMainViewport.Y, 0) + 1, // Top
                    0, 0);
                tbFloatingHeader.Padding = tbSearchCategoryHeaderInTopVisibleRow.Padding;
                Point point = tbFloatingHeader.TranslatePoint(new Point(0, 0), GridMain);
                // The width fills the rest of the viewport. For example, a viewport width of 500,
                // a left margin of 10 and a left border of 15 give 476, clamped at zero.
                tbFloatingHeader.Width = Math.Max(_gridMainScrollView.ViewportWidth - bdrFloatingHeader.Margin.Left - bdrFloatingHeader.BorderThickness.Left + 1, 0);
            }
            catch (Exception ex)
            {
            }
        }

        private bool ShouldShowFloatingHeader()
        {
            try
            {

                // Walks the rendered rows in vertical order to hide repeated category headers and
                // decide whether the floating header is needed.
                var rows = GridViewMain.ChildrenOfType<GridViewRow>()
                                .OrderBy(gridRow => gridRow.TranslatePoint(new Point(0, 0), GridMain).Y);

                TextBlock topVisibleCategoryHeader = null;
                TextBlock bottomVisibleCategoryHeader = null;
                double? closestDistanceToTopOfViewport = null;
                string lastCategoryHeaderText = "";

                foreach (var row in rows)
                {
                    var categoryHeaderSpacer = row.ChildrenOfType<TextBlock>()
                                                .Where(tb => tb.Name == "tbSearchCategoryHeaderSpacer")
                                                .DefaultIfEmpty()
                                                .First();
                    var categoryHeader = row.ChildrenOfType<TextBlock>()
                                                .Where(tb => tb.Name == "tbSearchCategoryHeader")
                                                .DefaultIfEmpty()
                                                .First();
                    if (categoryHeader != null)
                    {
                        // A header whose text matches the previous row's header is collapsed along
                        // with its spacer. For example, rows in Customers, Customers, Stock show
                        // headers on the first and third rows only.
                        categoryHeader.Visibility = lastCategoryHeaderText == categoryHeader.Text ? Visibility.Collapsed : Visibility.Visible;
                        categoryHeaderSpacer.Visibility = categoryHeader.Visibility;
                        lastCategoryHeaderText = categoryHeader.Text;

                        Point topLeft = categoryHeader.TranslatePoint(new Point(0, 0), GridMain);

                        double distanceToTopofViewport = Math.Abs(topLeft.Y);

                        // Tracks the header closest to GridMain's top by absolute Y, with ties
                        // going to the later row. The first still-visible header farther away is
                        // kept as the next one coming up.
                        if (closestDistanceToTopOfViewport == null || distanceToTopofViewport < closestDistanceToTopOfViewport)
                        {
                            topVisibleCategoryHeader = categoryHeader;
                            closestDistanceToTopOfViewport = distanceToTopofViewport;
                        }
                        else if (distanceToTopofViewport == closestDistanceToTopOfViewport)
                        {
                            topVisibleCategoryHeader = categoryHeader;
                        }
                        else if (topVisibleCategoryHeader != null && bottomVisibleCategoryHeader == null && distanceToTopofViewport > closestDistanceToTopOfViewport
                            && categoryHeader.Visibility == Visibility.Visible)
                        {
                            bottomVisibleCategoryHeader = categoryHeader;
                        }
                    }
                }

                if (topVisibleCategoryHeader == null)
                    return false;

                Point topRelativeToGrid = topVisibleCategoryHeader.TranslatePoint(new Point(0, 0), GridViewMain);
                //if the category header that is the closest to the top of the viewport is not visible, then show the floating header
                if (topVisibleCategoryHeader.Visibility != Visibility.Visible || topRelativeToGrid.Y < 0 || topRelativeToGrid.X < 0)
                {
                    // The floating text copies the top header's text. With no next header, it
                    // shows. When a next header exists, the floating header is hidden once its
                    // height reaches the next header's Y within GridViewMain, so the two never
                    // overlap.
                    tbFloatingHeader.Text = topVisibleCategoryHeader.Text;
                    if (bottomVisibleCategoryHeader == null)
                    {
                        return true;
                    }
                    else
                    {
                        Point bottomRelativeToGrid = bottomVisibleCategoryHeader.TranslatePoint(new Point(0, 0), GridViewMain);
                        bdrFloatingHeader.Visibility = Visibility.Visible;
                        if (bdrFloatingHeader.ActualHeight >= bottomRelativeToGrid.Y)
                        {
                            bdrFloatingHeader.Visibility = Visibility.Collapsed;
                            return false;
                        }
                        else
                        {
                            bdrFloatingHeader.Visibility = Visibility.Collapsed;
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        private void GridViewMain_LayoutUpdated(object sender, EventArgs e)
        {
            try
            {
                // The || short-circuit skips PrettifySearchColumns once it has returned true,
                // until new data or a newly loaded row clears the flag.
                _hasResultsGridBeenPrettified = _hasResultsGridBeenPrettified || SearchResultRenderer.PrettifySearchColumns(GridViewMain);
            }
            catch (Exception ex)
            {
            }
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            string strAfterSysproSmartTag = SearchResultRenderer.GetSysproSmartTagFromHyperlink(e.OriginalSource as Hyperlink);
            ShowSysproPopup(strAfterSysproSmartTag);
        }

        private void SetSettingsGridNewRowText()
        {
            // ApplyTemplate builds the grid's visual tree first, so the new-row element can be
            // found. If it is still missing, the caption stays unchanged.
            GridViewSettings.ApplyTemplate();
            GridViewNewRow newRow = GridViewSettings.ChildrenOfType<GridViewNewRow>().FirstOrDefault();
            if (newRow != null)
                newRow.Content = _searchViewModel.AppStrings.sSearchSetupNewRow;
        }
        #region Workers
        private void WorkerDoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                workerException = string.Empty;
                // Runs on the worker thread. Any exception becomes a null result plus an "ERROR: "
                // text for WorkerRunWorkerCompleted.
                e.Result = this.PerformSearch(e.Argument.ToString());
            }
            catch (Exception ex)
            {
                workerException = "ERROR: " + ex.Message;
                e.Result = null;
            }
        }

        private void WorkerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // A non-null result means PerformSearch returned true. Null means its exception
                // was caught in WorkerDoWork.
                if (e.Result != null)
                {
                    Dispatcher.BeginInvoke(new Action(() => this.UpdateUiAfterSearch())); //Update the UI in another asynch as we don't want to wait for it.

                    // EndTime is taken as soon as completion runs, so the duration covers the
                    // query and the result building but not the queued UI refresh.
                    EndTime = DateTime.Now;
                    Dispatcher.BeginInvoke(new Action(() => lblSearchResultsInfo.Visibility = Visibility.Visible));

                    Dispatcher.BeginInvoke(new Action(() => radBusyIndicator.IsBusy = false)); //Busy indicator must be in another async action to update the page while stuff is still being done

                    // With ResultCount 0, the pager and grid are hidden and sSearchResultNone is
                    // shown. Otherwise both are shown with the count-and-seconds message, computed
                    // inside the queued action.
                    if (ResultCount == 0)
                    {
                        Dispatcher.BeginInvoke(new Action(() => DataPagerMain.Visibility = Visibility.Collapsed));
                        Dispatcher.BeginInvoke(new Action(() => GridMain.Visibility = Visibility.Collapsed));
                        Dispatcher.BeginInvoke(new Action(() => lblSearchResultsInfo.Content = _searchViewModel.AppStrings.sSearchResultNone));
                    }
                    else
                    {
                        Dispatcher.BeginInvoke(new Action(() => DataPagerMain.Visibility = Visibility.Visible));
                        Dispatcher.BeginInvoke(new Action(() => GridMain.Visibility = Visibility.Visible));
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            string strFoundResults = (ResultCount == 1 ? _searchViewModel.AppStrings.sFoundResult1 : _searchViewModel.AppStrings.sFoundResultsMany);
                            double secsSearchDuration = (EndTime - StartTime).TotalSeconds;
                            secsSearchDuration += secsSearchDuration == 1 ? 0.01 : 0;
                            lblSearchResultsInfo.Content = string.Format(strFoundResults, ResultCount, secsSearchDuration.ToString("0.00"));
                        }));
                    }
                }
                else
                {

                    // Error path: the text from WorkerDoWork replaces the results message, and the
                    // filter toolbar, pager and grid are hidden.
                    Dispatcher.BeginInvoke(new Action(() => lblSearchResultsInfo.Content = workerException));
                    Dispatcher.BeginInvoke(new Action(() => this.lblSearchResultsInfo.Visibility = Visibility.Visible));
                    Dispatcher.BeginInvoke(new Action(() => tbrFilterSearchCategories.Visibility = Visibility.Collapsed));
                    Dispatcher.BeginInvoke(new Action(() => radBusyIndicator.IsBusy = false)); //Busy indicator must be in another async action to update the page while stuff is still being done
                    Dispatcher.BeginInvoke(new Action(() => DataPagerMain.Visibility = Visibility.Collapsed));
                    Dispatcher.BeginInvoke(new Action(() => GridMain.Visibility = Visibility.Collapsed));
                }
            }
            catch (Exception ex)
            {
                // An exception in this handler gets the same treatment as a failed search, with
                // its own message shown instead.
                Dispatcher.BeginInvoke(new Action(() => tbrFilterSearchCategories.Visibility = Visibility.Collapsed));
                Dispatcher.BeginInvoke(new Action(() => lblSearchResultsInfo.Content = ex.Message));
                Dispatcher.BeginInvoke(new Action(() => this.lblSearchResultsInfo.Visibility = Visibility.Visible));
                Dispatcher.BeginInvoke(new Action(() => tbrFilterSearchCategories.Visibility = Visibility.Collapsed));
                Dispatcher.BeginInvoke(new Action(() => radBusyIndicator.IsBusy = false));
                Dispatcher.BeginInvoke(new Action(() => DataPagerMain.Visibility = Visibility.Collapsed));
                Dispatcher.BeginInvoke(new Action(() => GridMain.Visibility = Visibility.Collapsed));
            }
        }
        #endregion Workers
        #endregion Using Telerik GridView


        private void searchResultsRowContainer_Loaded(object sender, RoutedEventArgs e)
        {
            var crc = sender as ContentControl;
            if (crc != null)
            {
                // Builds each result row's visual from its SearchResult when the container loads.
                // It then clears the prettified flag so the next layout pass restyles the new
                // columns.
                UIElement result = SearchResultRenderer.CreateSearchResultsRowGrid(crc.DataContext as SearchResult, crc, _searchViewModel.AppStrings);
                crc.Content = result;
                _hasResultsGridBeenPrettified = false;
            }
        }
    }
}
