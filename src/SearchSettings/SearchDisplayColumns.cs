namespace LanraNex.SearchSettings
{
    /// <summary>
    /// One column of a search's display or order by list
    /// </summary>
    public class SearchDisplayColumns
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="columnName">The column's name</param>
        public SearchDisplayColumns(string columnName)
        {
            // IsSelected starts false, so a new column is unchecked.
            ColumnName = columnName;
        }

        /// <summary>
        /// The column's name
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Whether the column is in the list
        /// </summary>
        public bool IsSelected { get; set; }
    }
}
