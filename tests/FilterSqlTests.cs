/*
 * These xUnit tests pin the exact SQL text that the content filter classes emit, so spacing and
 * quoting are part of what they check. FilterMaker builds a Filter step by step, and the Filter
 * then renders HAVING, GROUP_CONCAT column, ORDER BY, tag and LIMIT fragments. RuleConverter
 * rebuilds a Filter from stored JSON. RulesFactory creates single rules, which are checked against
 * each element type. The last tests show how comparers join rules and groups, and which comparer
 * values throw.
 */
using System.Collections.Generic;
using IxlaVo.AspNetCore.Services.DContent;
using IxlaVo.AspNetCore.Services.DContent.Rules;
using Newtonsoft.Json;
using Xunit;

namespace IxlaVo.AspNetCore.Tests
{
    public class FilterSqlTests
    {
        /// <summary>
        /// The shared ElementsFactory is built with a null argument. Each test asks it for the
        /// element type that decides how a value is cast in the SQL.
        /// </summary>
        private readonly ElementsFactory _elements = new ElementsFactory(null);

        [Fact]
        public void FilterMakerRulesBecomeHavingOrderLimitAndTagsSql()
        {
            // Trace: the quote in "it's" is doubled to 'it''s'. The integer rule wraps both sides
            // in CONVERT(..., INT). The first rule's "AND" joins it to the second, and the last
            // rule's null comparer adds nothing after it. AddLimit(20, 10) comes out as "LIMIT 20,
            // 10", with the arguments in the same order.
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
            // GroupConcatSQL adds one pivot column per filtered field, in rule order. Each column
            // picks e.value where the schema slug equals the field name.
            Assert.Equal(", GROUP_CONCAT(IF (s.Slug = 'title', e.value, NULL)) 'title', GROUP_CONCAT(IF (s.Slug = 'count', e.value, NULL)) 'count'", filter.GroupConcatSQL());
            // A NULL field value is replaced by '0' before conversion, so content without the
            // field sorts as zero.
            Assert.Equal("ORDER BY CONVERT(IF(ids.`count` IS NULL, '0', ids.`count`), INT) DESC", filter.OrderSQL2(_elements));
            // Without strong tags, the tag checks are joined by OR.
            Assert.Equal(" AND ( FIND_IN_SET('news', c.Tags)>0 OR FIND_IN_SET('sport', c.Tags)>0 ) ", filter.TagsFilterSQL());
            Assert.Equal("LIMIT 20, 10", filter.LimitSQL());
        }

        [Fact]
        public void RuleConverterReadsStoredJsonFilter()
        {
            // The stored rule has Type 6, which the RuleConverter turns into a Contains rule. A
            // null Count makes LimitSQL return an empty string instead of a LIMIT clause.
            var json = "{\"FilterGroups\":[{\"Comparer\":null,\"FilterRules\":[{\"Type\":6,\"FilterField\":\"title\",\"NextComparer\":null,\"ElementType\":\"string\",\"FilterFieldTitle\":\"Title\",\"Value\":\"sea\"}]}],\"OrderRules\":[],\"FilterTags\":[],\"Offset\":0,\"Count\":null,\"StrongTags\":false}";

            var filter = JsonConvert.DeserializeObject<Services.DContent.Filter>(json, new RuleConverter(new RulesFactory()));

            Assert.IsType<Contains>(filter.FilterGroups[0].FilterRules[0]);
            Assert.Equal("HAVING (  ( `title` LIKE '%sea%'  )  ) ", filter.FilterSQL(_elements));
            Assert.Equal(string.Empty, filter.LimitSQL());
            // This JSON leaves out the comparers, order rules, tags, offset and count. It must
            // give the same HAVING text as the full JSON, so missing properties act like their
            // null or empty values.
            var bare = JsonConvert.DeserializeObject<Services.DContent.Filter>("{\"FilterGroups\":[{\"FilterRules\":[{\"Type\":6,\"FilterField\":\"title\",\"ElementType\":\"string\",\"Value\":\"sea\"}]}]}", new RuleConverter(new RulesFactory()));
            Assert.Equal(filter.FilterSQL(_elements), bare.FilterSQL(_elements));
        }

        /// <summary>
        /// Each row pairs an element type with a rule. Rules that a type does not handle as text
        /// fall back to another form. For example, integer END_WITH and boolean CONTAINS become
        /// equality, decimal BEGIN_WITH becomes equality at DECIMAL(18,0) rather than (18,2), and
        /// string IS_LESS_THAN compares CHAR_LENGTH.
        /// </summary>
        [Theory]
        [InlineData("string", FilterType.IS_LESS_THAN, "CHAR_LENGTH(`f`) < CHAR_LENGTH('ab')")]
        [InlineData("string", FilterType.END_WITH, "`f` LIKE '%ab'")]
        [InlineData("integer", FilterType.IS_GREATER_THAN_OR_EQUAL_TO, "CONVERT(`f`, INT) >= CONVERT('ab', INT)")]
        [InlineData("integer", FilterType.END_WITH, "CONVERT(`f`, INT) = CONVERT('ab', INT)")]
        [InlineData("decimal", FilterType.IS_LESS_THAN, "CONVERT(REPLACE(`f`,',','.'), DECIMAL(18,2)) < CONVERT(REPLACE('ab',',','.'), DECIMAL(18,2))")]
        [InlineData("decimal", FilterType.BEGIN_WITH, "CONVERT(REPLACE(`f`,',','.'), DECIMAL(18,0)) = CONVERT(REPLACE('ab',',','.'), DECIMAL(18,0))")]
        [InlineData("date", FilterType.IS_EQUAL_TO, "str_to_date(`f`,'%d.%m.%Y') = str_to_date('ab','%d.%m.%Y')")]
        [InlineData("datetime", FilterType.IS_GREATER_THAN, "str_to_date(`f`,'%d.%m.%Y %H:%i:%s') > str_to_date('ab','%d.%m.%Y %H:%i:%s')")]
        [InlineData("boolean", FilterType.CONTAINS, "`f` = 'ab'")]
        [InlineData("category", FilterType.DOES_NOT_CONTAIN, "`f` NOT LIKE '%ab%'")]
        [InlineData("image", FilterType.IS_NOT_EMPTY, "`f` <> ''")]
        [InlineData("html", FilterType.IS_NULL, "`f` IS NULL")]
        public void EachElementTypeGivesItsComparisonSql(string element, FilterType type, string expected)
        {
            // The rule is created from the enum member's name as a string.
            var rule = new RulesFactory().Create(type.ToString());
            rule.FilterField = "f";
            rule.Value = "ab";

            Assert.Equal(expected, rule.ToFilterSQL(rule.FilterField, _elements.Create(element, null, new List<Arg>())));
        }

        [Fact]
        public void OrderValuesCastByElementType()
        {
            // In ORDER BY, strings use the raw column. Decimals replace NULL with '0' and commas
            // with dots before converting. Dates replace NULL with '01.01.0001' and parse it as
            // day.month.year. Only rules added as descending get DESC, and the rules keep the
            // order they were added in.
            var filter = new FilterMaker()
                .AddOrderBy("name", "string", "Name")
                .AddOrderBy("price", "decimal", "Price")
                .AddOrderByDesc("day", "date", "Day")
                .GetFilter();

            Assert.Equal("ORDER BY ids.`name`, CONVERT(REPLACE(IF(ids.`price` IS NULL, '0', ids.`price`),',','.'), DECIMAL(18,2)), STR_TO_DATE(IF(ids.`day` IS NULL, '01.01.0001', ids.`day`),'%d.%m.%Y') DESC", filter.OrderSQL2(_elements));
        }

        [Fact]
        public void ComparersJoinRulesAndGroups()
        {
            // The lowercase "or" is emitted as OR. Groups with no rules add nothing, and their
            // comparers are dropped. The first group's "AND" therefore joins it straight to the
            // third group, and the third group's "OR" is not emitted because no group with rules
            // follows it.
            var filter = new FilterMaker()
                .AddFilterGroup(new FilterGroup().AddIsEmpty("a", null, "string", "or", "A").AddIsNull("b", null, "string", null, "B").AddComparer("AND"))
                .AddFilterGroup(new FilterGroup().AddComparer("OR"))
                .AddFilterGroup(new FilterGroup().AddIsNotNull("c", null, "string", null, "C").AddComparer("OR"))
                .AddFilterGroup(new FilterGroup())
                .GetFilter();
            // "UNION" is accepted when the rule is built and only fails when FilterSQL renders it.
            var unsupported = new FilterMaker().AddFilterGroup(new FilterGroup().AddIsNull("a", null, "string", "UNION", "A")).GetFilter();

            Assert.Equal("HAVING (  ( `a` = ''  OR `b` IS NULL  ) AND  ( `c` IS NOT NULL  )  ) ", filter.FilterSQL(_elements));
            Assert.Throws<System.ArgumentException>(() => unsupported.FilterSQL(_elements));
            // A filter with no groups, or with only empty groups, gives an empty string rather
            // than a bare HAVING.
            Assert.Equal(string.Empty, new FilterMaker().GetFilter().FilterSQL(_elements));
            Assert.Equal(string.Empty, new FilterMaker().AddFilterGroup(new FilterGroup()).GetFilter().FilterSQL(_elements));

            // The same-named Rules.Filter renders an AND-prefixed condition against e.Slug and
            // e.`Value`. Each rule is its own parenthesised pair, and the pairs are joined by the
            // rule's comparer, again with exact spacing such as "OR(".
            var rules = new Services.DContent.Rules.Filter(_elements) { FilterRules = new List<BaseRule> { new EqualTo { FilterField = "a", ElementType = "string", Value = "x", NextComparer = "or" }, new IsNull { FilterField = "b", ElementType = "string" } } };
            Assert.Equal("AND ( (e.Slug = 'a' AND e.`Value` = 'x') OR(e.Slug = 'b' AND e.`Value` IS NULL) ) ", rules.FilterSQL());
            // Changing the comparer after construction takes effect on the next render, which then
            // throws.
            rules.FilterRules[0].NextComparer = "UNION";
            Assert.Throws<System.ArgumentException>(() => rules.FilterSQL());
        }

        [Fact]
        public void StrongTagsMustAllMatchAndNoTagsAddNothing()
        {
            // UseStrongTags joins the tag checks with AND, so content must carry every tag. The
            // quote in the tag is doubled as in values.
            var strong = new FilterMaker().AddTag("a").AddTag("o'b").UseStrongTags().GetFilter();

            Assert.Equal(" AND ( FIND_IN_SET('a', c.Tags)>0 AND FIND_IN_SET('o''b', c.Tags)>0 ) ", strong.TagsFilterSQL());
            // With no tags, TagsFilterSQL adds nothing to the query.
            Assert.Equal(string.Empty, new FilterMaker().GetFilter().TagsFilterSQL());
        }
    }
}
