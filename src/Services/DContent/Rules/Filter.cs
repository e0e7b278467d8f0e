/*
 * Builds MySQL-style query fragments from filter rules, order rules and paging values. FilterSQL
 * yields a parenthesised AND group, and the factory-created element for each rule's type builds
 * the value comparison. OrderSQL adds GROUP_CONCAT pivot columns aliased by field name, and
 * OrderSQL2 sorts by those same aliases. Literals are escaped by doubling quotes and backslashes,
 * and identifiers by doubling backticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxlaVo.AspNetCore.Services.DContent.Rules
{
    public class Filter
    {
        private readonly ElementsFactory _efactory;

        public List<BaseRule> FilterRules { get; set; }
        public List<OrderRule> OrderRules { get; set; }
        public int Offset { get; set; }
        public int? Count { get; set; }

        public Filter(ElementsFactory factory)
        {
            _efactory = factory;
        }

        private static string EscapeLiteral(string value)
        {
            // Null stays null; O'Brien becomes O''Brien.
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        private static string EscapeIdentifier(string value)
        {
            return value?.Replace("`", "``");
        }

        public string LimitSQL()
        {
            // Without Count no LIMIT is emitted and Offset is ignored; Offset 20 with Count 10
            // gives "LIMIT 20, 10", offset first.
            if (!Count.HasValue)
                return string.Empty;

            return $"LIMIT {Offset}, {Count.Value}";
        }

        public string FilterSQL()
        {
            string sql = "";
            // A null or empty list returns an empty string, so no dangling AND is added.
            if (FilterRules != null && FilterRules.Count() > 0)
            {
                sql += "AND ( ";
                foreach (var rule in FilterRules)
                {
                    // The element is created only to render its comparison against e.`Value`.
                    sql += "(" +
                        $"e.Slug = '{EscapeLiteral(rule.FilterField)}' AND " +
                        _efactory.Create(rule.ElementType, null, new List<Arg>()).FilterValue("e.`Value`", rule.Type, rule.Value) +
                    ")";
                    // The translated NextComparer joins this group to the following one.
                    if (!string.IsNullOrEmpty(rule.NextComparer))
                        sql += $" {FilterGroup.LogicalOperator(rule.NextComparer)}";
                }
                sql += " ) ";
            }

            return sql;
        }
        public string OrderSQL()
        {
            string sql = "";
            foreach (var rule in OrderRules)
            {
                // Picks e.value where the slug matches the field, so each field becomes one column
                // named after it.
                sql += ", GROUP_CONCAT(IF (s.Slug = '" + EscapeLiteral(rule.Field) + "', e.value, NULL)) '" + EscapeLiteral(rule.Field) + "'";
            }
            return sql;
        }

        public string OrderSQL2()
        {
            string sql = OrderRules.Count > 0 ? "ORDER BY " : "";
            for (int i = 0; i < OrderRules.Count; i++)
            {
                var rule = OrderRules.ElementAt(i);
                sql += $"`{EscapeIdentifier(rule.Field)}`";
                if (rule.Direction == OrderType.DESC)
                    sql += " DESC";
                // Adds commas between fields only; price DESC then name gives "ORDER BY `price`
                // DESC, `name`".
                if (i < (OrderRules.Count - 1))
                    sql += ", ";
            }
            return sql;
        }
    }
}
