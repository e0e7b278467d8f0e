/*
 * Offers two reflection-based conversions. ToPivotTable builds one DataTable row per row key; the
 * first column is named after the row member, and there is one column per distinct column key,
 * each cell holding the data selector's result over that row's items for that column. AsType
 * creates a new object and fills each property marked with the Field attribute from the first
 * content element whose schema slug matches, ignoring case.
 */
using IxlaVo.AspNetCore.Attributes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;

namespace IxlaVo.AspNetCore.Extensions
{
    public static class DataExtensions
    {
        public static DataTable ToPivotTable<T, TColumn, TRow, TData>(
    this IEnumerable<T> source,
    Func<T, TColumn> columnSelector,
    Expression<Func<T, TRow>> rowSelector,
    Func<IEnumerable<T>, TData> dataSelector)
        {
            DataTable table = new DataTable();
            // The row selector must be a plain member access such as x => x.Year; any other body
            // makes this cast throw.
            var rowName = ((MemberExpression)rowSelector.Body).Member.Name;
            table.Columns.Add(new DataColumn(rowName));
            var columns = source.Select(columnSelector).Distinct();

            foreach (var column in columns)
                table.Columns.Add(new DataColumn(column.ToString()));

            var rows = source.GroupBy(rowSelector.Compile())
                             .Select(rowGroup => new
                             {
                                 Key = rowGroup.Key,
                                 Values = columns.GroupJoin(
                                     rowGroup,
                                     c => c,
                                     r => columnSelector(r),
                                     (c, columnGroup) => dataSelector(columnGroup))
                             });

            foreach (var row in rows)
            {
                var dataRow = table.NewRow();
                var items = row.Values.Cast<object>().ToList();
                items.Insert(0, row.Key);
                dataRow.ItemArray = items.ToArray();
                table.Rows.Add(dataRow);
            }

            return table;
        }

        public static T AsType<T>(this Services.DContent.Content content)
        {
            T obj = (T)Activator.CreateInstance(typeof(T));
            var props = obj.GetType().GetProperties().Where(x => x.IsDefined(typeof(Attributes.Field), false));
            foreach (var prop in props)
            {
                var slug = prop.GetCustomAttribute<Attributes.Field>().Slug.ToLower();
                var element = content.Elements.FirstOrDefault(x => x.Schema.Slug.ToLower() == slug);
                if (element != null)
                    prop.SetValue(obj, prop.PropertyType == typeof(bool) ? element.Value == "on" : Convert.ChangeType(element.Value, prop.PropertyType));
            }

            return obj;
        }
    }
}
