/*
 * Keeps the application's display strings in a dictionary keyed by member name, and exposes them
 * through dynamic member access so bindings can read any name without a declared property. The
 * constructor fills in English defaults with dynamic assignments, each of which goes through
 * TrySetMember, is stored, and raises PropertyChanged. TranslateAllStrings later passes public
 * string fields, readable and writable string properties, and every string value in the dictionary
 * through SYSPROInstance.Translate, replacing each value that comes back different.
 * BroadcastChange raises PropertyChanged with an empty name so listeners re-read every member.
 * Exceptions from construction or translation are rethrown as ApplicationException with the
 * original as inner exception.
 */
namespace LanraNex
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Dynamic;
    using System.Linq;
    using System.Reflection;
    using SYSPROInstanceLibrary;


    /// <summary>
    /// Any instance of AppStrings holds all localized string used in the application.
    /// Implemented as a DynamicObject to handle binding to any string added to it, without need to declare a property for each.
    /// </summary>
    public class AppStrings : DynamicObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing store for every dynamic member: the key is the member name and the value is
        /// whatever was assigned, which is a string for every entry set in InitializeProperties. It
        /// must exist before InitializeProperties runs, because every dynamic assignment writes
        /// into it.
        /// </summary>
        private readonly Dictionary<string, object> _dictionary;

        /// <summary>
        /// Statically binds any property that must be translated
        /// </summary>
        private void InitializeProperties()
        {
            // Assigning through a dynamic reference sends each line below to TrySetMember at run
            // time, so each name becomes a dictionary entry instead of needing a declared member.
            dynamic app = this;

            app.sApplicationTitle = "SYSPRO Enterprise Search";
            app.sAllSearchCategories = "All";
            app.sOverflowButton = "More";
            app.sBusyIndicator = "Searching...";
            app.sSettingsLink = "Settings";
            app.sReturnToSearchLink = "Return to Search";
            app.sSearchBoxWatermark = "Search";
            app.sSearchResultNone = "No results matching your search criteria were found";
            // The composite-format placeholders are filled by whoever formats the string, e.g. 3
            // and 0.25 in the plural variant give "Found 3 results (0.25 seconds)". Translation
            // receives the text with the placeholders still in it.
            app.sFoundResult1 = "Found {0} result ({1} seconds)";
            app.sFoundResultsMany = "Found {0} results ({1} seconds)";
            app.sSearchConfigurationInfo = "You are currently viewing the '{0}' configuration";
            app.sSearchConfigurationChangeInfo = "last changed by {0} on {1}";
            app.sTestSearchCaption = "Test Search";
            app.sTestSearchTooltip = "Allows you to test the search before it is saved. Click to show/hide test search pane.";
            app.sSaveSearchCaption = "Save";
            app.sSaveSearchTooltip = "Saves the current search configuration";
            app.sSaveAsSearchCaption = "Save As";
            app.sSaveAsSearchTooltip = "Allows you to save the current search configuration for another Role/Operator";
            app.sTestSearchLabel = "Search:";
            app.sTestSearchBoxWatermark = "Type in search phrase";
            app.sTestSearchButtonTooltip = "Click to begin a test search";
            
            app.sSearchSetupOperator = "Operator";
            app.sSearchSetupRole = "Role";
            app.sSearchSetupSave = "Save";
            app.sSearchSetupSaveTooltip = "Saves the current search configuration according to the selection";	
            app.sGridViewToggleRowTooltip = "Click to expand/collapse the columns and conditions";
            app.sSearchSetupNewRow = "Click here to add new item";
            app.sSearchSetupCategoryHeader = "Search Category";
            app.sSearchSetupCategoryInfo = "Describes a category for the particular search item";
            app.sSearchSetupTableName = "Table Name";
            app.sSearchSetupTableNameInfo = "The table that will be searched when the search is performed";
            app.sSearchSetupReturnRows = "Return Rows";
            app.sSearchSetupReturnRowsInfo = "The maximum number of items that will be returned by the search";
            app.sSearchSetupDisplayImage = "Display Image";
            app.sSearchSetupDisplayImageTooltip = "Must the image be displayed?";

            // The embedded \n breaks stay inside one entry, so the whole multi-line text is passed
            // to Translate as a single string.
            app.sSearchSetupColumnsListInfo = 
                "The following is a list of all available columns for the selected table.\n" +
                "Select the columns that must be included in the search result by checking the appropriate item in the list.\n" +
                "The order of selected columns can be changed by dragging them up or down the list.";

            app.sSearchSetupSortListInfo =
                "The following is a list of all available columns for the selected table.\n" +
                "Select the columns that must define the sort order by checking the appropriate item in the list.\n" +
                "The order of selected columns can be changed by dragging them up or down the list.";

            app.sSearchSetupColumnsTab = "Columns";
            app.sSearchSetupConditionTab = "Conditions";
            app.sSearchSetupSortTab = "Sort";
            app.sSearchSetupExpressionAndor = "And/Or";
            app.sSearchSetupExpressionBracket = "Bracket";
            app.sSearchSetupExpressionColumn = "Column";
            app.sSearchSetupExpressionOperand = "Operand";
            app.sSearchSetupExpressionValue = "Value";


            app.sSearchSetupSavePrompt = "Changes have been made to the current search configuration. Would you like save the current changes?";
            app.sNoImageAvailable = "No Image Available";
            app.sOperandLike = "Like";
            app.sOperandGreaterThan = "Greater than";
            app.sOperandGreaterThanOrEqualTo = "Greater than or equal to";
            app.sOperandLessThan = "Less than";
            app.sOperandLessThanOrEqualTo = "Less than or equal to";
            app.sOperandEquals = "Equals";
            app.sOperandNotEqualTo = "Not equal to";
            app.sConditionAnd = "And";
            app.sConditionOr = "Or";
        }

        /// <summary>
        /// Read only by the FieldInfo and PropertyInfo overloads of TranslateString, which pass
        /// StripAmpersand as Translate's second argument. A member without it gets false. Being
        /// private and nested, it can only be applied to members of AppStrings.
        /// </summary>
        private sealed class TranslationStripAmpersandAttribute : Attribute
        {
            private readonly bool _stripAmpersand;
            public TranslationStripAmpersandAttribute(bool stripAmpersand)
            {
                _stripAmpersand = stripAmpersand;
            }
            public bool StripAmpersand
            {
                get { return _stripAmpersand; }
            }
        }

        /// <summary>
        /// The dictionary is created first, then the defaults are assigned, then a blanket
        /// notification is raised. An exception from any of these steps escapes the constructor as
        /// ApplicationException.
        /// </summary>
        public AppStrings()
        {
            try
            {
                _dictionary = new Dictionary<string, object>();
                InitializeProperties();

                if (_dictionary.Count > 0)
                {
                    // An empty property name tells listeners that every property may have changed.
                    NotifyPropertyChanged("");
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException("Error translating strings to locale", e);
            }
        }

        /// <summary>
        /// Requests all bindings to re-read AppStrings properties. Use this if any <see cref="SYSPROInstanceLibrary.SYSPROInstance"/> has changed
        /// </summary>
        public void BroadcastChange()
        {
            // The empty name makes bound targets re-read all members, including dictionary entries
            // that TranslateAllStrings updated without a per-name event.
            NotifyPropertyChanged("");
        }

        /// <summary>
        /// Translates all bindable (public writable strings and string properties) to Locale language.
        /// </summary>
        /// <param name="sysproInstance">The <see cref="SYSPROInstanceLibrary.SYSPROInstance"/> that determines the target language to translate strings to.</param>
        public void TranslateAllStrings(SYSPROInstanceLibrary.SYSPROInstance sysproInstance)
        {
            try
            {
                // With no instance there is no target language, so every string keeps its current
                // value.
                if (sysproInstance == null)
                {
                    return;
                }

                // Statically bound fields
                var fields = typeof(AppStrings).GetFields().Where(field => field.IsPublic && field.FieldType.Name.ToLower() == "string");
                foreach (var stringField in fields)
                {
                    var translation = TranslateString(stringField, sysproInstance);
                    // Item1 is the value before translation and Item2 is the result. Only changed
                    // values are written and announced. A null field is sent to Translate as an
                    // empty string but compared as null, so a non-null result is written.
                    if (translation.Item1 != translation.Item2)
                    {
                        stringField.SetValue(this, translation.Item2);
                        NotifyPropertyChanged(stringField.Name);
                    }
                }

                // Statically bound properties
                var properties = typeof(AppStrings).GetProperties().Where(property => property.CanRead && property.CanWrite && property.PropertyType.Name.ToLower() == "string");
                foreach (var stringProperty in properties)
                {
                    var translation = TranslateString(stringProperty, sysproInstance);
                    if (translation.Item1 != translation.Item2)
                    {
                        stringProperty.SetValue(this, translation.Item2);
                        NotifyPropertyChanged(stringProperty.Name);
                    }
                }

                // Dynamically bound properties
                foreach (var name in _dictionary.Keys.ToArray())
                {
                    // Entries whose value is not a string become null here and are skipped,
                    // leaving them untouched.
                    var value = _dictionary[name] as string;
                    if (value != null)
                    {
                        var translation = TranslateString(value, sysproInstance);
                        if (translation.Item1 != translation.Item2)
                        {
                            // The value is written directly rather than through TrySetMember, so
                            // no PropertyChanged is raised for this name here.
                            _dictionary[name] = translation.Item2;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException("Error translating strings to locale", e);
            }
        }

        /// <summary>
        /// Looks the name up in the dictionary. Returning false for an unknown name makes the
        /// dynamic binder treat the member as missing.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            var name = binder.Name;

            return _dictionary.TryGetValue(name, out result);
        }

        /// <summary>
        /// Adds the name or overwrites it, and notifies even when the new value equals the old.
        /// Always returning true means any name can be assigned.
        /// </summary>
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            _dictionary[binder.Name] = value;
            NotifyPropertyChanged(binder.Name);
            return true;
        }

        /// <summary>
        /// Removal raises no PropertyChanged, and returns false when the name was never set.
        /// </summary>
        public override bool TryDeleteMember(DeleteMemberBinder binder)
        {
            return _dictionary.Remove(binder.Name);
        }

        /// <summary>
        /// Dictionary entries cannot carry an attribute, so ampersand stripping is always false for
        /// them. Null is sent as an empty string while the original value is kept as Item1 for the
        /// comparison.
        /// </summary>
        private Tuple<string, string> TranslateString(string value, SYSPROInstance sysproInstance)
        {
            var source = value;
            var result = sysproInstance.Translate(source ?? String.Empty, false);

            return new Tuple<string, string>(source, result);
        }

        /// <summary>
        /// The attribute is looked up on the field itself, and its absence means no stripping.
        /// </summary>
        private Tuple<string, string> TranslateString(FieldInfo stringField, SYSPROInstance sysproInstance)
        {
            var attribute = Attribute.GetCustomAttribute(stringField, typeof(TranslationStripAmpersandAttribute)) as TranslationStripAmpersandAttribute;
            var source = stringField.GetValue(this) as string;
            var result = sysproInstance.Translate(source ?? String.Empty, attribute == null ? false : attribute.StripAmpersand);

        	return new Tuple<string, string>(source, result);
        }

        /// <summary>
        /// Same steps as the field overload, reading the current value through the property getter.
        /// </summary>
        private Tuple<string, string> TranslateString(PropertyInfo stringProperty, SYSPROInstance sysproInstance)
		{
            var attribute = Attribute.GetCustomAttribute(stringProperty, typeof(TranslationStripAmpersandAttribute)) as TranslationStripAmpersandAttribute;
            var source = stringProperty.GetValue(this) as string;
			var result = sysproInstance.Translate(source ?? String.Empty, attribute == null ? false : attribute.StripAmpersand);

			return new Tuple<string, string>(source, result);
		}

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The default empty name is the all-properties signal used by the constructor and
        /// BroadcastChange. With no subscribers nothing happens.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
