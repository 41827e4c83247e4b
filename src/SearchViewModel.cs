/*
 * Backs the search screen with bindable state and holds the session to the SYSPRO instance.
 * SearchViewModel builds a SearchModel, translates its UI strings through that model's connection,
 * and keeps two observable category lists, one for restricting a search and one summarising result
 * counts, raising PropertyChanged after each refill. UpdateSearchResultCategories writes captions
 * of the form "Name (count)", and GetSearchCategoryFromCaption turns them back into names.
 * SysproConnection gathers settings from Helper.SysproConnectionInfo and the registry, creates the
 * SYSPROInstance on Open and disposes it on Close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using SYSPROInstanceLibrary;
using LanraNex.SearchSettings;
using SearchClass = LanraNex.SearchSettings.SearchClass;

namespace LanraNex
{
    public class SearchViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Stored as object but exposed through the dynamic AppStrings property, so members such as
        /// sAllSearchCategories are resolved at run time and a missing member fails only when it is
        /// read.
        /// </summary>
        private object _appStrings;
        private SearchModel _searchModel;
        private string _userRestrictedSearchCategory;
        private string _userFilteredSearchCategory;

        public SearchViewModel()
        {
            // The model is built first because the string translation and the table cache below
            // both use its SysproConnection.
            _searchModel = new SearchModel();

            AppStrings = new AppStrings();
            AppStrings.TranslateAllStrings(_searchModel.SysproConnection.SysproInstance);
            DdsTablesColumnsCache.UpdateTables(_searchModel.SysproConnection);

            UserRestrictionSearchCategories = new System.Collections.ObjectModel.ObservableCollection<string>();
            SearchResultCategories = new System.Collections.ObjectModel.ObservableCollection<string>();

            // An empty property name tells bindings that every property may have changed, so all
            // bound values are read again.
            NotifyPropertyChanged("");
        }

        public SearchModel SearchModel
        {
            get { return _searchModel; }
            private set { _searchModel = value; }
        }

        public System.Collections.ObjectModel.ObservableCollection<string> SearchResultCategories { get; private set; }
        public System.Collections.ObjectModel.ObservableCollection<string> UserRestrictionSearchCategories { get; private set; }
        public dynamic AppStrings
        {
            get { return _appStrings; }
            private set { _appStrings = value; }
        }
        public int LastSearchResultCount { get; private set; }

        public string DefaultUserSearchCategory { get { return AppStrings.sAllSearchCategories; } }
        public string DefaultMoreText { get { return AppStrings.sOverflowButton; } }

        /// <summary>
        /// Reads back the default category whenever the stored value is null or empty, so setting
        /// an empty string behaves like selecting the default.
        /// </summary>
        public string UserRestrictedSearchCategory
        {
            get
            {
                if (!string.IsNullOrEmpty(_userRestrictedSearchCategory))
                    return _userRestrictedSearchCategory;
                else
                    return DefaultUserSearchCategory;
            }
            set
            {
                _userRestrictedSearchCategory = value;
                NotifyPropertyChanged("UserRestrictedSearchCategory");
            }
        }

        public string UserFilteredSearchCategory
        {
            // Falls back in order to the stored value, then the first restriction entry (the
            // default category once UpdateUserSearchCategories has run), then the default text.
            get
            {
                if (!string.IsNullOrEmpty(_userFilteredSearchCategory))
                    return _userFilteredSearchCategory;
                else if (UserRestrictionSearchCategories.Count > 0)
                    return UserRestrictionSearchCategories[0];
                else
                    return DefaultUserSearchCategory;
            }
            set
            {
                _userFilteredSearchCategory = value;
                NotifyPropertyChanged("UserFilteredSearchCategory");
            }
        }

        /// <summary>
        /// Rebuilds the restriction list with the default category first, then each SearchCategory
        /// sorted by name, duplicates included. For example, with Customers selected and a
        /// collection of Stock and Customers, the list becomes default, Customers, Stock, and
        /// Customers stays selected; had Customers been absent, the default would be selected
        /// instead.
        /// </summary>
        public void UpdateUserSearchCategories(IEnumerable<SearchClass> searchCollection)
        {
            // Captured before the list is cleared, so the earlier choice can be matched against
            // the new categories.
            var currentUserRestrictedSearchCategory = UserRestrictedSearchCategory;
            var userRestrictedSearchCategoryExists = false;

            //refill drop down list with updated categories
            UserRestrictionSearchCategories.Clear();
            var defaultSearchCategory = DefaultUserSearchCategory;
            UserRestrictionSearchCategories.Add(defaultSearchCategory);
            foreach (var searchCategory in searchCollection.OrderBy(searchItem => searchItem.SearchCategory).Select(searchClass => searchClass.SearchCategory))
            {
                userRestrictedSearchCategoryExists = userRestrictedSearchCategoryExists || (searchCategory == currentUserRestrictedSearchCategory);
                UserRestrictionSearchCategories.Add(searchCategory);
            }

            //reselect the category which was selected previously if it's still there, otherwise select 'All'
            if (userRestrictedSearchCategoryExists)
                UserRestrictedSearchCategory = currentUserRestrictedSearchCategory;
            else
                UserRestrictedSearchCategory = DefaultUserSearchCategory;

            NotifyPropertyChanged("UserRestrictionSearchCategories");
        }

        /// <summary>
        /// Expects every child of a Query element to have Category and RowsReturned children; a
        /// missing child or a non-integer count throws. Invalid XML fails in LoadXml before any
        /// state changes.
        /// </summary>
        public void UpdateSearchResultCategories(string xmlSearchResults)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlSearchResults);

            var updatedCategories = new List<string>();
            var queryResults = xmlDoc.SelectNodes("//Query/*");

            // Reset here and summed over all rows, including categories that returned nothing, so
            // it reflects only this result set.
            LastSearchResultCount = 0;

            foreach (XmlElement queryResult in queryResults)
            {
                var searchCategory = queryResult["Category"].InnerText;
                var resultsCount = int.Parse(queryResult["RowsReturned"].InnerText);
                LastSearchResultCount = LastSearchResultCount + resultsCount;

                // Only categories with results get a caption.
                if (resultsCount > 0)
                    updatedCategories.Add(searchCategory + " (" + resultsCount + ")");
            }

            //refill drop down list with updated categories
            SearchResultCategories.Clear();

            // Worked case: Customers 3, Stock 0, Orders 2 gives a total of 5 and the list of the
            // default text with (5), then Customers (3), then Orders (2). A single category with
            // results is listed alone without a total entry, and no results leave the list empty.
            if (updatedCategories.Any())
            {
                if (updatedCategories.Count == 1)
                    SearchResultCategories.Add(updatedCategories[0]);
                else if (updatedCategories.Count > 1)
                {
                    SearchResultCategories.Add(DefaultUserSearchCategory + " (" + LastSearchResultCount + ")");
                    foreach (var searchResultCategory in updatedCategories.OrderBy(searchResultCategory => searchResultCategory))
                        SearchResultCategories.Add(searchResultCategory);
                }
            }

            NotifyPropertyChanged("SearchResultCategories");
        }

        /// <summary>
        /// Reverses the caption format, so Orders (2) yields Orders and the total entry yields the
        /// default text. A null or empty caption returns the default. A non-empty caption that does
        /// not end in a space and bracketed digits yields an empty string, because an unmatched
        /// group's Value is empty.
        /// </summary>
        public string GetSearchCategoryFromCaption(string caption)
        {
            var searchCategory = DefaultUserSearchCategory;

            try
            {
                if (!string.IsNullOrEmpty(caption))
                {
                    //GetWordsInTextInBrackets
                    var regex = new Regex(@"(?<SearchCategory>.*) \(\d+\)$", RegexOptions.Compiled);
                    // The greedy capture stops only at the last bracketed number, so A (1) (2)
                    // yields A (1).
                    searchCategory = regex.Match(caption).Groups["SearchCategory"].Value;
                }
            }
            catch (Exception)
            {
            }
            
            return searchCategory;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }


    /// <summary>
    /// A null SysproInstance means the connection is closed, and IsOpen reports exactly that.
    /// </summary>
    public class SysproConnection
    {
        public SysproConnection()
        {
            SysproInstance = null;
            ClientBaseInstance = "0";
            ImpWrkIni = string.Empty;
            ImpactIni = string.Empty;
            Port = string.Empty;
            IpAddress = string.Empty;
            HostServer = string.Empty;
            OperatorCode = "Jordan";
            NetworkUserName = "JORDAN";
            CompanyId = "2";
        }

        public SYSPROInstance SysproInstance { get; private set; }
        public string ClientBaseInstance { get; private set; }
        public string ImpWrkIni { get; private set; }
        public string ImpactIni { get; private set; }
        public string Port { get; private set; }
        public string IpAddress { get; private set; }
        public string HostServer { get; private set; }
        public string OperatorCode { get; private set; }
        public string NetworkUserName { get; private set; }
        public string CompanyId { get; private set; }

        /// <summary>
        /// Does nothing when an instance already exists, so repeated calls reuse one session; after
        /// Close it builds a new one and re-reads all settings.
        /// </summary>
        public void Open()
        {
            if (SysproInstance == null)
                InitializeSession();
        }

        public void Close()
        {
            try
            {
                if (SysproInstance != null)
                {
                    SysproInstance.DisposeSYSPROInstance();
                    SysproInstance = null;
                }
            }
            catch (Exception)
            { }
        }

        public bool IsOpen
        {
            get { return SysproInstance != null; }
        }

        /// <summary>
        /// Order matters: the client base number is resolved first, then the connection XML
        /// overwrites the constructor defaults, and only then is the instance created with the
        /// resulting values. Each value comes from a Value attribute on a node under
        /// Variables/SystemVariables, and a missing node throws inside the inner try.
        /// </summary>
        private void InitializeSession()
        {
            try
            {
                //fetch session details
                ClientBaseInstance = GetClientBaseDir();

                try
                {
                    if (!string.IsNullOrEmpty(Helper.SysproConnectionInfo))
                    {
                        var xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(Helper.SysproConnectionInfo);

                        // Fields are assigned one by one, so if a later node is missing in
                        // stand-alone use, the earlier fields keep their parsed values and the
                        // rest keep their defaults.
                        ImpWrkIni = xmlDoc.SelectSingleNode("//Variables/SystemVariables/IMPWRKParameters").Attributes.GetNamedItem("Value").InnerText;
                        ImpactIni = xmlDoc.SelectSingleNode("//Variables/SystemVariables/IMPINIParameters").Attributes.GetNamedItem("Value").InnerText;
                        Port = xmlDoc.SelectSingleNode("//Variables/SystemVariables/PortNumber").Attributes.GetNamedItem("Value").InnerText;

                        // A port of all zeros is cleared to empty before it is passed on.
                        if (Port == "00000")
                            Port = string.Empty;
                        OperatorCode = xmlDoc.SelectSingleNode("//Variables/SystemVariables/Operator").Attributes.GetNamedItem("Value").InnerText;
                        NetworkUserName = xmlDoc.SelectSingleNode("//Variables/SystemVariables/NetworkUserName").Attributes.GetNamedItem("Value").InnerText;
                        CompanyId = xmlDoc.SelectSingleNode("//Variables/SystemVariables/Company").Attributes.GetNamedItem("Value").InnerText;

                        //configure address and host name
                        var wcfBasedir = xmlDoc.SelectSingleNode("//Variables/SystemVariables/WCFBasedir").Attributes.GetNamedItem("Value").InnerText;
                        // These three values pick one of the cases below; if an IP address or
                        // server name is set alongside a WCF address, the WCF case wins.
                        var ipAddress = xmlDoc.SelectSingleNode("//Variables/SystemVariables/IPAddress").Attributes.GetNamedItem("Value").InnerText;
                        var serverName = xmlDoc.SelectSingleNode("//Variables/SystemVariables/ServerName").Attributes.GetNamedItem("Value").InnerText;
                        var wcfAddress = xmlDoc.SelectSingleNode("//Variables/SystemVariables/WCFAddress").Attributes.GetNamedItem("Value").InnerText;

                        //This step is done so that Syspro Instance Manager has the intelligence to figure out if its a WCF/.net remoting connection and make a connection. It does this by checks if the WCF: tag exists
                        if (string.IsNullOrEmpty(ipAddress) && string.IsNullOrEmpty(serverName) && string.IsNullOrEmpty(wcfAddress))
                        {
                            IpAddress = "";
                            HostServer = "";
                        }
                        else if ((!string.IsNullOrEmpty(ipAddress) || !string.IsNullOrEmpty(serverName)) && string.IsNullOrEmpty(wcfAddress))
                        {
                            IpAddress = ipAddress;
                            HostServer = serverName;
                        }
                        else if (!string.IsNullOrEmpty(wcfAddress))
                        {
                            // Example: WCFAddress X with WCFBasedir Y gives IpAddress WCF:X and
                            // HostServer WCF:Y; with an empty WCFBasedir, HostServer keeps its
                            // earlier value.
                            IpAddress = "WCF:" + wcfAddress;
                            if (!string.IsNullOrEmpty(wcfBasedir))
                                HostServer = "WCF:" + wcfBasedir;
                        }
                    }
                    else if (Helper.IsRuntimeEnvironment)
                        throw new ApplicationException("Failed to connect to Syspro");
                }
                catch (Exception)
                {
                    // Error occured when parsing connection string
                    if (Helper.IsRuntimeEnvironment)   // don't hide the error if running stand-alone
                        throw;
                }

                SysproInstance = new SYSPROInstance(ClientBaseInstance, ImpWrkIni, ImpactIni, Port, IpAddress, HostServer);
                SysproInstance.SetOperatorDetails(OperatorCode, NetworkUserName, "", CompanyId, "", "SYSPRO Search", "YOUR_APPLICATION_ID");
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Maps this assembly's location to a client base number, using registry values whose names
        /// start with BASEDIR. The directory compared is two levels above the assembly file, so
        /// C:\A\B\Search.dll becomes C:\A\B and then C:\A.
        /// </summary>
        private string GetClientBaseDir()
        {
            try
            {
                var sBaseDir = Assembly.GetExecutingAssembly().Location.Substring(0, Assembly.GetExecutingAssembly().Location.LastIndexOf("\\"));
                sBaseDir = sBaseDir.Substring(0, sBaseDir.LastIndexOf("\\"));

                //look in the registry for the LocalMachine for Software\SYSPRO\e.net solutions
                using (var regKeySyspro = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\SYSPRO\e.net solutions"))
                {
                    // A missing key gives an empty list, which then falls through to the not-found
                    // handling.
                    var saValues = regKeySyspro?.GetValueNames() ?? new string[0];
                    var bFound = false;
                    // The name prefix and the directory are compared case-insensitively. A name of
                    // exactly BASEDIR maps to 0; a longer name returns its eighth character, so
                    // BASEDIR3 maps to 3 and BASEDIR12 to 1.
                    foreach (var sValue in saValues)
                    {
                        //only check the BaseDir entries
                        if (sValue.Length >= 7)
                            if (sValue.Substring(0, 7).ToUpper() == "BASEDIR")
                                //then check the data - if it matches the current directory then return the client based number
                                if (regKeySyspro.GetValue(sValue).ToString().ToUpper() == sBaseDir.ToUpper())
                                {
                                    bFound = true;
                                    if (sValue.Length == 7)
                                        return "0";
                                    else
                                        return sValue.Substring(7, 1);
                                }
                        bFound = false;
                    }
                    // Without a match, the runtime environment fails with an exception, while
                    // stand-alone use falls back to 0.
                    if (!bFound)
                    {
                        if (Helper.IsRuntimeEnvironment)
                            throw new InvalidProgramException("SYSPRO Search is unable to find a valid BaseDir entry in the registry.");
                    
                        // If running outside the Syspro environment, just return 0
                        return "0";
                    }
                
                    return "0";
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
