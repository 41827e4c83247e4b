using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace LanraNex.SearchSettings
{
    /// <summary>
    /// Stores the search definition
    /// </summary>
    public class SearchClass
    {
        /// <summary>
        /// Held as dynamic so translated strings can be read by member name. Reading a name never
        /// set in AppStrings throws.
        /// </summary>
        private dynamic _appStrings;

        /// <summary>
        /// Image visibility
        /// </summary>
        public Visibility ShowImage;
        /// <summary>
        /// Image visibility
        /// </summary>
        public Visibility HideImage;

        /// <summary>
        /// Constructor
        /// </summary>
        public SearchClass(AppStrings appstrings)
        {
            _appStrings = appstrings;
            // displayImage starts true, so a new search shows the image.
            SetShowHideImage();

            DisplayColumns = new ObservableCollection<SearchDisplayColumns>();
            WhereExpressions = new ObservableCollection<Expression>();
            OrderByColumns = new ObservableCollection<SearchDisplayColumns>();

            // Value is the code kept in the search definition and Text is the translated caption.
            // The empty entry lets a row have no joining condition.
            AndOrList = new List<SearchOperand>
            {
                new SearchOperand("And", _appStrings.sConditionAnd),
                new SearchOperand("Or", _appStrings.sConditionOr),
                new SearchOperand("", "")
            };

            // Up to three nested brackets per expression. The empty string means none.
            OpenBracketList = new List<string> { "(", "((", "(((", "" };

            ColumnNamesList = new ObservableCollection<string>();

            // The codes LIKE, GT, GE, LT, LE, EQ and NE are stored. Only the captions are
            // translated, and list order is dropdown order.
            OperandList = new List<SearchOperand>
            {
                new SearchOperand("LIKE", _appStrings.sOperandLike),
                new SearchOperand("GT", _appStrings.sOperandGreaterThan),
                new SearchOperand("GE", _appStrings.sOperandGreaterThanOrEqualTo),
                new SearchOperand("LT", _appStrings.sOperandLessThan),
                new SearchOperand("LE", _appStrings.sOperandLessThanOrEqualTo),
                new SearchOperand("EQ", _appStrings.sOperandEquals),
                new SearchOperand("NE", _appStrings.sOperandNotEqualTo)
            };

            // Mirrors OpenBracketList: up to three levels, or none.
            CloseBracketList = new List<string> { ")", "))", ")))", "" };
        }

        /// <summary>
        /// Search category
        /// </summary>
        public string SearchCategory { get; set; }

        /// <summary>
        /// the table or view that is to be searched
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// If the results are to be displayed on a screen, add the forms name here
        /// </summary>
        public string CustomFormType { get; set; }

        /// <summary>
        /// How many rows the SYSPRO method will return if no value is set
        /// </summary>
        public int DefaultReturnRows { get; set; }

        /// <summary>
        /// setting this flag causes the image to display in the search title
        /// </summary>
        public bool DisplayImage
        {
            get { return displayImage; }
            // ShowImage and HideImage are plain fields with no change notification. Bindings see
            // the new values only when they re-read.
            set
            {
                displayImage = value;
                SetShowHideImage();
            }
        }
        private bool displayImage = true;

        /// <summary>
        /// columns to display in results grid
        /// </summary>
        public ObservableCollection<SearchDisplayColumns> DisplayColumns { get; set; }

        /// <summary>
        /// search where clause list of expressions
        /// </summary>
        public ObservableCollection<Expression> WhereExpressions { get; set; }

        /// <summary>
        /// columns used to sort the data
        /// </summary>
        public ObservableCollection<SearchDisplayColumns> OrderByColumns { get; set; }

        /// <summary>
        /// list of and / or conditions used in the where clause
        /// </summary>
        public List<SearchOperand> AndOrList { get; set; }

        /// <summary>
        /// list of brackets used in the where clause
        /// </summary>
        public List<string> OpenBracketList { get; set; }

        /// <summary>
        /// list of column names used to populate the Expression drop down lists
        /// </summary>
        public ObservableCollection<string> ColumnNamesList { get; set; }

        /// <summary>
        /// list of operands used in the where clause
        /// </summary>
        public List<SearchOperand> OperandList { get; set; }

        /// <summary>
        /// list of closed brackets used in the where clause
        /// </summary>
        public List<string> CloseBracketList { get; set; }

        /// <summary>
        /// set the visibility of the search image to show or collapsed (hide)
        /// </summary>
        private void SetShowHideImage()
        {
            // The two fields are always opposite: one Visible, the other Collapsed.
            ShowImage = Visibility.Visible;
            HideImage = Visibility.Collapsed;

            if (displayImage == false)
            {
                ShowImage = Visibility.Collapsed;
                HideImage = Visibility.Visible;
            }
        }

        /// <summary>
        /// used to store / access operand values that are displayed as text but converted to a code or keyword value
        /// </summary>
        public class SearchOperand
        {
            /// <summary>
            /// Operand constructor
            /// </summary>
            /// <param name="value">Operand value</param>
            /// <param name="text">Operand text</param>
            public SearchOperand(string value, string text)
            {
                Value = value;
                Text = text;
            }

            /// <summary>
            /// The operand value
            /// </summary>
            public string Value { get; set; }

            /// <summary>
            /// The operand display text
            /// </summary>
            public string Text { get; set; }
        }
    }
}
