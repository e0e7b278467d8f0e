/*
 * Rule whose Type is CONTAINS; New gives a blank instance, as RulesFactory.Create uses it.
 */
using System;
using Newtonsoft.Json;
using IxlaVo.AspNetCore.Services.DContent.Elements;

namespace IxlaVo.AspNetCore.Services.DContent.Rules
{
    public class Contains : BaseRule
    {
        public override FilterType Type { get => FilterType.CONTAINS; }
        public override BaseRule New()
        {
            return new Contains();
        }
    }
}
