/*
 * Rebuilds BaseRule objects from JSON. The integer Type field is cast to FilterType, and the enum
 * member's name asks RulesFactory for the matching rule. The remaining properties are then copied
 * from the JSON object.
 */
using Newtonsoft.Json.Linq;

namespace IxlaVo.AspNetCore.Services.DContent.Rules
{
    public class RuleConverter : AbstractJsonConverter<BaseRule>
    {
        private readonly RulesFactory _rulesFactory;
        
        public RuleConverter(RulesFactory factory)
        {
            _rulesFactory = factory;
        }
        
        protected override BaseRule Create(System.Type objectType, JObject jObject)
        {
            // JSON without an integer Type field cannot be turned into a rule and ends in
            // InvalidOperationException.
            if (FieldExists(jObject, "Type", JTokenType.Integer))
            {
                FilterType type = (FilterType)jObject.GetValue("Type").Value<long>();

                // The factory is keyed by the enum member's name, e.g. IS_EQUAL_TO. A number with
                // no named member turns into its digits instead.
                BaseRule baseRule = _rulesFactory.Create(type.ToString());
                // FilterField and ElementType are read without the ?. guard used for the other
                // fields, so they must be present in the JSON; the guarded fields become null when
                // absent.
                baseRule.FilterField = jObject["FilterField"].Value<string>();
                baseRule.NextComparer = jObject["NextComparer"]?.Value<string>();
                baseRule.ElementType = jObject["ElementType"].Value<string>();
                baseRule.FilterFieldTitle = jObject["FilterFieldTitle"]?.Value<string>();
                baseRule.Value = jObject["Value"]?.Value<string>();

                return baseRule;
            }
            throw new System.InvalidOperationException();
        }

    }
}
