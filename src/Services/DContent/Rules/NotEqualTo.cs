/*
 * Rule whose Type is IS_NOT_EQUAL_TO; New gives a blank instance, as RulesFactory.Create uses it.
 */
using System;
using Newtonsoft.Json;
using IxlaVo.AspNetCore.Services.DContent.Elements;

namespace IxlaVo.AspNetCore.Services.DContent.Rules
{
    public class NotEqualTo : BaseRule
    {
        public override FilterType Type { get => FilterType.IS_NOT_EQUAL_TO; }
        public override BaseRule New()
        {
            return new NotEqualTo();
        }
    }
}
