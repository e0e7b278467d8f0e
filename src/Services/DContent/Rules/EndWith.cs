/*
 * Rule whose Type is END_WITH; New gives a blank instance, as RulesFactory.Create uses it.
 */
using System;
using Newtonsoft.Json;
using IxlaVo.AspNetCore.Services.DContent.Elements;

namespace IxlaVo.AspNetCore.Services.DContent.Rules
{
    public class EndWith : BaseRule
    {
        public override FilterType Type { get => FilterType.END_WITH; }
        public override BaseRule New()
        {
            return new EndWith();
        }
    }
}
