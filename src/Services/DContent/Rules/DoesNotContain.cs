/*
 * Rule whose Type is DOES_NOT_CONTAIN; New gives a blank instance, as RulesFactory.Create uses it.
 */
using System;
using Newtonsoft.Json;
using IxlaVo.AspNetCore.Services.DContent.Elements;

namespace IxlaVo.AspNetCore.Services.DContent.Rules
{
    public class DoesNotContain : BaseRule
    {
        public override FilterType Type { get => FilterType.DOES_NOT_CONTAIN; }
        public override BaseRule New()
        {
            return new DoesNotContain();
        }
    }
}
