/*
 * Queries the COMGET business object once per value and caches the answers in fields: whether the
 * operator may configure search, and a keyword table read from the IM file type. Each loader
 * returns the cached value when present. Each also has an async wrapper that runs it on a
 * thread-pool thread only to fill the cache, discarding the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using LanraNex.SearchSettings;
using System.Threading.Tasks;

namespace LanraNex
{
    public class SysproData
    {
        //class members to optimise syspro business object querying
        private bool? _isModifyAllowed;
        private Dictionary<string, DdsTablesColumnsCache.TableInfo> _allSysproTables;
        private Dictionary<string, string> _impLnkKeywords;
        private List<SearchClass> _searchTemplates;

        private bool GetIsModifyAllowed(SysproConnection sysproConnection)
        {
            try
            {
                // Null means not yet queried. A missing AllowedToConfigureSearch node counts as
                // false, and the node text is compared case-insensitively with true.
                if (_isModifyAllowed != null)
                    return (bool)_isModifyAllowed;
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(sysproConnection.SysproInstance.CallBusinessObjectQuery("COMGET", "<Query><Key><FileType>GP</FileType></Key></Query>", sysproConnection.CompanyId));
                _isModifyAllowed = (xmlDoc.SelectSingleNode("//Query/AllowedToConfigureSearch")?.InnerText?.ToLower() ?? "false") == bool.TrueString.ToLower();
                return (bool)_isModifyAllowed;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private async Task GetIsModifyAllowedAsync(SysproConnection sysproConnection)
        {
            await Task.Run(() => GetIsModifyAllowed(sysproConnection));
        }

        private Dictionary<string, string> LoadImpLnk(SysproConnection sysproConnection)
        {
            try
            {
                if (_impLnkKeywords != null) return _impLnkKeywords;

                _impLnkKeywords = new Dictionary<string, string>();

                using (var sr = new StringReader(sysproConnection.SysproInstance.CallBusinessObjectQuery("COMGET", "<Query><Key><FileType>IM</FileType></Key></Query>", sysproConnection.CompanyId)))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Keeps lines of at least 40 characters that do not start with a semicolon
                        // or a space, and uses their first 39 characters trimmed at the end. The
                        // key drops all spaces and is lower-cased, so Sales Order is found as
                        // salesorder, and the first line wins when keys repeat.
                        if (line.Length >= 40 && line[0] != ';' && line[0] != ' ')
                        {
                            line = line.Substring(0, 39).TrimEnd();
                            var searchKey = line.Replace(" ", "").ToLower();
                            if (!_impLnkKeywords.ContainsKey(searchKey))
                                _impLnkKeywords.Add(searchKey, line);
                        }
                    }
                }

                return _impLnkKeywords;
            }
            catch (Exception)
            {
                // The partial dictionary is discarded so the next call queries again instead of
                // returning an incomplete cache.
                _impLnkKeywords = null;
                throw;
            }
        }

        private async Task LoadImpLnkAsync(SysproConnection sysproConnection)
        {
            await Task.Run(() => LoadImpLnk(sysproConnection));
        }

    }
}
