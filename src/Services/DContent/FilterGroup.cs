/*
 * Groups filter rules into one SQL condition chain and offers a fluent builder with one Add method
 * per rule kind. GetRules renders the rules in insertion order, and each rule asks a fresh element
 * of its ElementType to produce the comparison on its field. Each rule is followed by its own
 * NextComparer when one is set. The group-level Comparer is read by Filter.FilterSQL to join this
 * group to the next non-empty one. Both kinds of comparer pass through LogicalOperator, which
 * accepts only AND, OR, XOR, && and ||.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using IxlaVo.AspNetCore.Services.DContent.Rules;
using IxlaVo.AspNetCore.Services.DContent.Elements;

namespace IxlaVo.AspNetCore.Services.DContent
{
    public class FilterGroup
    {
        /// <summary>
        /// Operator joining this group to the next non-empty group; it is validated only when the
        /// filter is rendered.
        /// </summary>
        public string Comparer { get; set; }
        /// <summary>
        /// Collection of filter rules
        /// </summary>
        public List<BaseRule> FilterRules { get; set; }
        /// <summary>
        /// Excluded from JSON and not set by the constructor, so it stays null unless a caller
        /// assigns it.
        /// </summary>
        [JsonIgnore]
        public List<BaseRuleBase> BaseFilterRules { get; set; }

        /// <summary>
        /// The SQL syntax for each operator lives in the element's FilterValue, not in the rule, so
        /// the same rule renders differently per element type.
        /// </summary>
        public string GetRules(ElementsFactory _efactory) {
            string filter = "";
            foreach(var r in FilterRules) 
            {
                filter += $"{r.ToFilterSQL(r.FilterField, _efactory.Create(r.ElementType,null,new List<Arg>()))} ";
                if (!string.IsNullOrEmpty(r.NextComparer)) {
                    filter += $" {LogicalOperator(r.NextComparer)} ";
                }
            }   
            return filter;
        }

        internal static string LogicalOperator(string comparer)
        {
            // Trimming and upper-casing let " and " map to AND, and the normalized token is what
            // gets written, so only these five tokens reach the SQL text.
            var op = comparer.Trim().ToUpperInvariant();
            switch (op)
            {
                case "AND":
                case "OR":
                case "XOR":
                case "&&":
                case "||":
                    return op;
                default:
                    // Unknown comparers fail here rather than being placed into the query.
                    throw new ArgumentException($"Unsupported comparer '{comparer}'.", nameof(comparer));
            }
        }

        /// <summary>
        /// Only FilterRules is initialized; Comparer starts null, so the group links to nothing
        /// until AddComparer is called.
        /// </summary>
        public FilterGroup(): base()
        {
            this.FilterRules = new List<BaseRule>();
        }

        /// <summary>
        /// Each Add method appends one rule of a fixed kind with the same five values and returns
        /// this for chaining; comparer becomes that rule's NextComparer, not the group's Comparer.
        /// </summary>
        public FilterGroup AddBeginWith(string field, string value, string element, string comparer, string fieldtitle)
        {
            this.FilterRules.Add(new BeginWith(){NextComparer=comparer, ElementType=element, FilterField=field, Value=value, FilterFieldTitle=fieldtitle});
            return this;
        }

        public FilterGroup AddContains(string field, string value, string element, string comparer, string fieldtitle)
        {
            this.FilterRules.Add(new Contains(){NextComparer=comparer, ElementType=element, FilterField=field, Value=value, FilterFieldTitle=fieldtitle});
            return this;
        }

        public FilterGroup AddDoesNotContain(string field, string value, string element, string comparer, string fieldtitle)
        {
            this.FilterRules.Add(new DoesNotContain(){NextComparer=comparer, ElementType=element, FilterField=field, Value=value, FilterFieldTitle=fieldtitle});
            return this;
        }

        public FilterGroup AddEndWith(string field, string value, string element, string comparer, string fieldtitle)
        {
            this.FilterRules.Add(new EndWith(){NextComparer=comparer, ElementType=element, FilterField=field, Value=value, FilterFieldTitle=fieldtitle});
            return this;
        }

        public FilterGroup AddIsEqualTo(string field, string value, string element, string comparer, string fieldtitle)
        {
            this.FilterRules.Add(new EqualTo(){NextComparer=comparer, ElementType=element, FilterField=field, Value=value, FilterFieldTitle=fieldtitle});
            return this;
        }

        /// <summary>
        /// Like IsNotEmpty, IsNull and IsNotNull, this takes and stores a value, keeping one
        /// signature across all Add methods.
        /// </summary>
        public FilterGroup AddIsEmpty(string field, string value, string element, string comparer, string fieldtitle)
        {
            this.FilterRules.Add(new IsEmpty(){NextComparer=comparer, ElementType=element, FilterField=field, Value=value, FilterFieldTitle=fieldtitle});
            return this;
        }

        public FilterGroup AddIsGreaterThan(string field, string value, string element, string comparer, string fieldtitle)
        {
            this.FilterRules.Add(new IsGreaterThan(){NextComparer=comparer, ElementType=element, FilterField=field, Value=value, FilterFieldTitle=fieldtitle});
            return this;
        }

        public FilterGroup AddIsGreaterThanOrEqualTo(string field, string value, string element, string comparer, string fieldtitle)
        {
            this.FilterRules.Add(new IsGreaterThanOrEqualTo(){NextComparer=comparer, ElementType=element, FilterField=field, Value=value, FilterFieldTitle=fieldtitle});
            return this;
        }

        public FilterGroup AddIsLessThan(string field, string value, string element, string comparer, string fieldtitle)
        {
            this.FilterRules.Add(new IsLessThan(){NextComparer=comparer, ElementType=element, FilterField=field, Value=value, FilterFieldTitle=fieldtitle});
            return this;
        }

        public FilterGroup AddIsLessThanOrEqualTo(string field, string value, string element, string comparer, string fieldtitle)
        {
            this.FilterRules.Add(new IsLessThanOrEqualTo(){NextComparer=comparer, ElementType=element, FilterField=field, Value=value, FilterFieldTitle=fieldtitle});
            return this;
        }

        public FilterGroup AddIsNotEmpty(string field, string value, string element, string comparer, string fieldtitle)
        {
            this.FilterRules.Add(new IsNotEmpty(){NextComparer=comparer, ElementType=element, FilterField=field, Value=value, FilterFieldTitle=fieldtitle});
            return this;
        }

        public FilterGroup AddIsNotNull(string field, string value, string element, string comparer, string fieldtitle)
        {
            this.FilterRules.Add(new IsNotNull(){NextComparer=comparer, ElementType=element, FilterField=field, Value=value, FilterFieldTitle=fieldtitle});
            return this;
        }

        public FilterGroup AddIsNull(string field, string value, string element, string comparer, string fieldtitle)
        {
            this.FilterRules.Add(new IsNull(){NextComparer=comparer, ElementType=element, FilterField=field, Value=value, FilterFieldTitle=fieldtitle});
            return this;
        }

        public FilterGroup AddIsNotEqualTo(string field, string value, string element, string comparer, string fieldtitle)
        {
            this.FilterRules.Add(new NotEqualTo(){NextComparer=comparer, ElementType=element, FilterField=field, Value=value, FilterFieldTitle=fieldtitle});
            return this;
        }

        /// <summary>
        /// Sets the group-level operator used by Filter.FilterSQL, replacing any earlier value.
        /// </summary>
        public FilterGroup AddComparer(string comparer)
        {
            this.Comparer=comparer;
            return this;
        }

    }
}
