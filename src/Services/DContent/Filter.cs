/*
 * Holds the options for a content listing query and renders them as SQL text fragments: a HAVING
 * clause from the filter groups, and GROUP_CONCAT columns that pivot each filtered or ordered
 * schema slug into a column named after it. It also renders an ORDER BY list, a tag condition and
 * a LIMIT. HAVING and ORDER BY name fields as quoted identifiers matching those pivot aliases.
 * Element types are resolved through the ElementsFactory, so each field type renders its own
 * comparison or sort expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaVo.AspNetCore.Services.DContent.Rules;

namespace IxlaVo.AspNetCore.Services.DContent
{
    public class Filter
    {
        #region Public Properties
        /// <summary>
        /// Collection of filter groups 
        /// </summary>
        public List<FilterGroup> FilterGroups { get; set; }
        public List<OrderRule> OrderRules { get; set; }
        public List<string> FilterTags { get; set; }
        public int Offset { get; set; }
        public int? Count { get; set; }
        public bool StrongTags { get; set; }
        #endregion
        #region Contructors
        public Filter()
        {
            FilterGroups = new List<FilterGroup>();
            OrderRules = new List<OrderRule>();
            FilterTags = new List<string>();
        }
        #endregion

        /// <summary>
        /// With no Count no LIMIT is emitted and Offset is ignored; Offset 20 with Count 10 gives
        /// "LIMIT 20, 10".
        /// </summary>
        public string LimitSQL()
        {
            if (!Count.HasValue)
            {
                return string.Empty;
            }
            return $"LIMIT {Offset}, {Count.Value}";
        }

        /// <summary>
        /// Groups without rules are skipped, and a group's Comparer is written only when some later
        /// group still has rules, so no operator dangles. Groups A (Comparer AND), B (empty), C
        /// give HAVING ( ( A ) AND ( C ) ); an unsupported Comparer makes LogicalOperator throw.
        /// </summary>
        public string FilterSQL(ElementsFactory _efactory)
        {
            string filter = "";
            if (FilterGroups != null && FilterGroups.Any(x => x.FilterRules.Count > 0))
            {
                filter += "HAVING ( ";
                var index =0;
                foreach (var filterGroup in FilterGroups) 
                {

                    if (filterGroup.FilterRules.Count > 0)
                    {
                        filter += " ( ";
                        filter += filterGroup.GetRules(_efactory);
                        filter += " ) ";
                        if ( !string.IsNullOrEmpty(filterGroup.Comparer) && FilterGroups.Skip(index+1).Any(x => x.FilterRules.Count > 0) )
                        {
                            filter += FilterGroup.LogicalOperator(filterGroup.Comparer)+" ";
                        }
                    }
                    index++;
                }
                filter += " ) ";
            }
            return filter;
        }

        public string GroupConcatSQL()
        {
            string groupconcat = "";

            // Union drops duplicates, so a field that is both filtered and ordered gets a single
            // pivot column.
            var filterfields = FilterGroups.SelectMany(x => x.FilterRules.Select(a => a.FilterField)).Union(OrderRules.Select(a => a.Field).Distinct());

            foreach (var key in filterfields) 
            {
                // Backslashes and single quotes are doubled so the slug stays inside its string
                // literal.
                var safeKey = key?.Replace("\\", "\\\\").Replace("'", "''");
                // Key price yields ", GROUP_CONCAT(IF (s.Slug = 'price', e.value, NULL)) 'price'",
                // one column per slug.
                groupconcat += $", GROUP_CONCAT(IF (s.Slug = '{safeKey}', e.value, NULL)) '{safeKey}'";
            }

            return groupconcat;
        }

        /// <summary>
        /// Each rule hands its backtick-quoted field to a fresh element of its ElementType for
        /// rendering; DESC is appended per rule and entries are comma-separated, e.g. ORDER BY a, b
        /// DESC.
        /// </summary>
        public string OrderSQL2(ElementsFactory _efactory)
        {
            string order = OrderRules.Count > 0 ? "ORDER BY " : "";
            for ( var i = 0 ; i < OrderRules.Count ; i++ ) 
            {
                var rule = OrderRules.ElementAt(i);
                order += rule.ToOrderSQL($"`{rule.Field?.Replace("`", "``")}`", _efactory.Create(rule.ElementType,null,new List<Arg>()));
                if (rule.Direction == OrderType.DESC)
                {
                    order += " DESC";
                }
                if ( i < OrderRules.Count - 1 )
                {
                    order += ", ";
                }
            }
            return order;
        }

        /// <summary>
        /// The result starts with AND, so it must follow an existing condition. StrongTags joins
        /// tags with AND, otherwise with OR. Tags a and b without StrongTags give " AND (
        /// FIND_IN_SET('a', c.Tags)&gt;0 OR FIND_IN_SET('b', c.Tags)&gt;0 ) ", and no tags gives an
        /// empty string.
        /// </summary>
        public object TagsFilterSQL()
        {
            string logicalOp = StrongTags ? "AND" : "OR";
            string filter = "";
            if (FilterTags.Count() > 0)
            {
                filter += " AND ( ";
            }
            for ( var i = 0 ; i < FilterTags.Count ; i++ ) 
            {
                filter += $"FIND_IN_SET('{FilterTags.ElementAt(i)?.Replace("\\", "\\\\").Replace("'", "''")}', c.Tags)>0 ";
                if ( i < FilterTags.Count - 1 )
                {
                    filter += $"{logicalOp} ";
                }
            }
            if (FilterTags.Count() > 0)
            {
                filter += ") ";
            }
            return filter;
        }
    }
}
