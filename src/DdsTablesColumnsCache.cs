using System.Collections.Generic;
using System.Xml;

namespace LanraNex
{
    /// <summary>
    /// The data dictionary's tables and columns, read from SYSPRO once and kept
    /// </summary>
    public static class DdsTablesColumnsCache
    {
        /// <summary>
        /// Keyed by table name with the default, case-sensitive comparer. All access locks this
        /// dictionary. A TableInfo whose Columns is null has not had its columns loaded.
        /// </summary>
        private static readonly Dictionary<string, TableInfo> _tables = new Dictionary<string, TableInfo>();

        /// <summary>
        /// Loads the names of the data dictionary's tables
        /// </summary>
        public static void UpdateTables(SysproConnection sysproConnection)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(sysproConnection.SysproInstance.CallBusinessObjectQuery("COMFND", "<Query><TableName>DdsTables</TableName><ReturnRows>10000</ReturnRows><Columns><Column>TableName</Column></Columns></Query>", sysproConnection.CompanyId));

            // Only new names are added, so tables whose columns are already loaded keep them. Rows
            // without a TableName are skipped. The query returns at most 10000 rows.
            lock (_tables)
            {
                foreach (XmlNode row in xmlDoc.SelectNodes("//DdsTables/Row"))
                {
                    var tableName = row.SelectSingleNode("TableName")?.InnerText;
                    if (tableName != null && !_tables.ContainsKey(tableName))
                        _tables.Add(tableName, new TableInfo(tableName));
                }
            }
        }

        /// <summary>
        /// Loads the columns of each table whose columns aren't loaded yet
        /// </summary>
        public static void UpdateColumns(IEnumerable<string> tableNames, SysproConnection sysproConnection)
        {
            foreach (var tableName in tableNames)
            {
                // The lock is released during the query. Two threads may therefore load the same
                // table, and the later write wins.
                lock (_tables)
                {
                    // Tables missing from the cache are still queried and added.
                    if (_tables.TryGetValue(tableName, out var loaded) && loaded.Columns != null)
                        continue;
                }

                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(sysproConnection.SysproInstance.CallBusinessObjectQuery("COMFND", $"<Query><TableName>DdsColumns</TableName><ReturnRows>2000</ReturnRows><Columns><Column>ColumnName</Column><Column>Description</Column></Columns><Where><Expression><Column>TableName</Column><Condition>EQ</Condition><Value>{tableName}</Value></Expression></Where></Query>", sysproConnection.CompanyId));

                var columns = new Dictionary<string, ColumnInfo>();
                foreach (XmlNode row in xmlDoc.SelectNodes("//DdsColumns/Row"))
                {
                    // Every row is expected to carry ColumnName. A missing Description falls back
                    // to the column name.
                    var columnName = row.SelectSingleNode("ColumnName").InnerText;
                    var description = row.SelectSingleNode("Description")?.InnerText ?? columnName;
                    // A duplicate column name keeps the last row. Keys keep their original case,
                    // while the lookup name is lower case, e.g. StockCode gives stockcode.
                    columns[columnName] = new ColumnInfo(tableName, sysproConnection.SysproInstance.Translate(description, false), columnName.ToLower());
                }

                lock (_tables)
                {
                    // A new TableInfo replaces the entry, or creates it for a table UpdateTables
                    // never listed.
                    _tables[tableName] = new TableInfo(tableName) { Columns = columns };
                }
            }
        }

        /// <summary>
        /// The column's information, or null where it isn't known
        /// </summary>
        public static ColumnInfo GetColumnInfo(string tableName, string columnName)
        {
            lock (_tables)
            {
                // Names must match case exactly, and columnName must not be null. Unknown tables
                // and tables not yet loaded give null.
                if (tableName != null && _tables.TryGetValue(tableName, out var table) && table.Columns != null && table.Columns.TryGetValue(columnName, out var column))
                    return column;
                return null;
            }
        }

        /// <summary>
        /// A table of the data dictionary and, once loaded, its columns by name
        /// </summary>
        public class TableInfo
        {
            public TableInfo(string tableName)
            {
                TableName = tableName;
            }

            public string TableName { get; private set; }
            public Dictionary<string, ColumnInfo> Columns { get; set; }
        }

        /// <summary>
        /// A column of the data dictionary
        /// </summary>
        public class ColumnInfo
        {
            public ColumnInfo(string tableName, string translatedColumnDescription, string impLnkLookupName)
            {
                TableName = tableName;
                TranslatedColumnDescription = translatedColumnDescription;
                ImpLnkLookupName = impLnkLookupName;
            }

            /// <summary>
            /// The table that holds the column
            /// </summary>
            public string TableName { get; private set; }

            /// <summary>
            /// The column's description in the operator's language: its caption in a search result
            /// </summary>
            public string TranslatedColumnDescription { get; private set; }

            /// <summary>
            /// The key under which Helper.ImpLnkKeywords holds the column's keyword
            /// </summary>
            public string ImpLnkLookupName { get; private set; }
        }
    }
}
