/*
 * Rule whose Type is IS_LESS_THAN; New gives a blank instance, as RulesFactory.Create uses it.
 */
using System;
using Newtonsoft.Json;
using IxlaVo.AspNetCore.Services.DContent.Elements;

namespace IxlaVo.AspNetCore.Services.DContent.Rules
{
    public class IsLessThan : BaseRule
    {
        public override FilterType Type { get => FilterType.IS_LESS_THAN; }
        public override BaseRule New()
        {
            return new IsLessThan();
        }
    }
}
