/*
 * Rule whose Type is IS_NOT_NULL; New gives a blank instance, as RulesFactory.Create uses it.
 */
using System;
using Newtonsoft.Json;
using IxlaVo.AspNetCore.Services.DContent.Elements;

namespace IxlaVo.AspNetCore.Services.DContent.Rules
{
    public class IsNotNull : BaseRule
    {
        public override FilterType Type { get => FilterType.IS_NOT_NULL; }
        public override BaseRule New()
        {
            return new IsNotNull();
        }
    }
}
