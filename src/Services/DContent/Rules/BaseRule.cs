/*
 * A filter rule holds a field, a value, an element type and the comparer to the next rule.
 * Concrete subclasses only fix the FilterType and supply New for a blank copy.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using IxlaVo.AspNetCore.Services.DContent.Elements;


namespace IxlaVo.AspNetCore.Services.DContent.Rules
{

    public abstract class BaseRule
    {
        public string FilterFieldTitle {get;set;}
        public string ElementType { get; set; }
        public string FilterField { get; set; }
        public string NextComparer { get; set; }
        public string Value { get; set; }

        public string ToFilterSQL(string fieldname, BaseElement element) {
            // Backticks inside the name are doubled before quoting, so a`b becomes `a``b`; the
            // fieldname argument is used, not FilterField.
            return element.FilterValue($"`{fieldname?.Replace("`", "``")}`", Type, Value);
        }
        public abstract FilterType Type { get; }
        public abstract BaseRule New();

    }

    /// <summary>
    /// Plain data shape of a rule, with Type as a string and no element type or logic.
    /// </summary>
    public class BaseRuleBase
    {
        public string FilterFieldTitle {get;set;}
        public string NextComparer { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }
}
