/*
 * Holds one clause of a search filter as plain strings: the joining word, an opening bracket, a
 * column, a condition, a comparison value and a closing bracket.
 */
namespace LanraNex.SearchSettings
{
    public class Expression
    {
        public string AndOr { get; set; }
        public string OpenBracket { get; set; }
        public string Column { get; set; }
        public string Condition { get; set; }
        public string ConditionValue { get; set; }
        public string CloseBracket { get; set; }
    }
}
