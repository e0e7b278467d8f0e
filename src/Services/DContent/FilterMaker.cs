/*
 * Fluent builder for a Filter: it starts either from an empty filter or from one deserialized from
 * JSON. It then appends groups, ascending or descending order rules and tags, and sets the limit.
 * GetFilter hands back the same instance the builder has been changing.
 */
using System;
using System.Collections.Generic;
using IxlaVo.AspNetCore.Services.DContent.Rules;
using Newtonsoft.Json;

namespace IxlaVo.AspNetCore.Services.DContent
{
    //utility class to create Filter objects
    public class FilterMaker
    {
        private Filter _filter;

        public FilterMaker() {
            _filter = new Filter {
                FilterGroups = new List<FilterGroup>(),
                OrderRules = new List<OrderRule>(),
                FilterTags = new List<String>(),
                StrongTags = false
            };
        }


        /// <summary>
        /// Lists missing from the JSON stay as the empty lists the Filter constructor creates.
        /// </summary>
        public FilterMaker(string filterJson) {
            _filter = JsonConvert.DeserializeObject<Filter>(filterJson);
        }

        public FilterMaker AddFilterGroup(FilterGroup group)
        {
            _filter.FilterGroups.Add(group);
            return this;
        }

        public FilterMaker AddOrderBy(string field, string element, string fieldtitle)
        {
            _filter.OrderRules.Add(new OrderRule{ Direction=OrderType.ASC, Field=field, ElementType=element, FieldTitle=fieldtitle});
            return this;
        }

        public FilterMaker AddOrderByDesc(string field, string element, string fieldtitle)
        {
            _filter.OrderRules.Add(new OrderRule{Direction=OrderType.DESC, Field=field, ElementType=element, FieldTitle=fieldtitle});
            return this;
        }

        public FilterMaker AddTag(string tag)
        {
            _filter.FilterTags.Add(tag);
            return this;
        }

        public FilterMaker UseStrongTags()
        {
            _filter.StrongTags = true;
            return this;
        }

        /// <summary>
        /// A null count means no LIMIT clause at all, whatever the offset.
        /// </summary>
        public FilterMaker AddLimit(int offset, int? count)
        {
            _filter.Offset = offset;
            _filter.Count = count;
            return this;
        }

        /// <summary>
        /// Returns the live object, not a copy, so later builder calls still change it.
        /// </summary>
        public Filter GetFilter()
        {
            return _filter;
        }
    }

}
