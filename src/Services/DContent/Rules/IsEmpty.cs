/*
 * Rule whose Type is IS_EMPTY; New gives a blank instance, as RulesFactory.Create uses it.
 */
using System;
using Newtonsoft.Json;
using IxlaVo.AspNetCore.Services.DContent.Elements;

namespace IxlaVo.AspNetCore.Services.DContent.Rules
{
    public class IsEmpty : BaseRule
    {
        public override FilterType Type { get => FilterType.IS_EMPTY; }
        public override BaseRule New()
        {
            return new IsEmpty();
        }
    }
}
