using System.Collections.Generic;
using IxlaVo.AspNetCore.Services.DContent;
using IxlaVo.AspNetCore.Services.DContent.Rules;
using Newtonsoft.Json;
using Xunit;

namespace IxlaVo.AspNetCore.Tests
{
    public class FilterSqlTests
    {
        private readonly ElementsFactory _elements = new ElementsFactory(null);

        [Fact]
        public void FilterMakerRulesBecomeHavingOrderLimitAndTagsSql()
        {
            var filter = new FilterMaker()
                .AddFilterGroup(new FilterGroup()
                    .AddIsEqualTo("title", "it's", "string", "AND", "Title")
                    .AddIsGreaterThan("count", "5", "integer", null, "Count"))
                .AddOrderByDesc("count", "integer", "Count")
                .AddTag("news")
                .AddTag("sport")
                .AddLimit(20, 10)
                .GetFilter();

            Assert.Equal("HAVING (  ( `title` = 'it''s'  AND CONVERT(`count`, INT) > CONVERT('5', INT)  )  ) ", filter.FilterSQL(_elements));
            Assert.Equal(", GROUP_CONCAT(IF (s.Slug = 'title', e.value, NULL)) 'title', GROUP_CONCAT(IF (s.Slug = 'count', e.value, NULL)) 'count'", filter.GroupConcatSQL());
            Assert.Equal("ORDER BY CONVERT(IF(ids.`count` = NULL, '0', ids.`count`), INT) DESC", filter.OrderSQL2(_elements));
            Assert.Equal(" AND ( FIND_IN_SET('news', c.Tags)>0 OR FIND_IN_SET('sport', c.Tags)>0 ) ", filter.TagsFilterSQL());
            Assert.Equal("LIMIT 20, 10", filter.LimitSQL());
        }

        [Fact]
        public void RuleConverterReadsStoredJsonFilter()
        {
            var json = "{\"FilterGroups\":[{\"Comparer\":null,\"FilterRules\":[{\"Type\":6,\"FilterField\":\"title\",\"NextComparer\":null,\"ElementType\":\"string\",\"FilterFieldTitle\":\"Title\",\"Value\":\"sea\"}]}],\"OrderRules\":[],\"FilterTags\":[],\"Offset\":0,\"Count\":null,\"StrongTags\":false}";

            var filter = JsonConvert.DeserializeObject<Services.DContent.Filter>(json, new RuleConverter(new RulesFactory()));

            Assert.IsType<Contains>(filter.FilterGroups[0].FilterRules[0]);
            Assert.Equal("HAVING (  ( `title` LIKE '%sea%'  )  ) ", filter.FilterSQL(_elements));
            Assert.Equal(string.Empty, filter.LimitSQL());
        }
    }
}
