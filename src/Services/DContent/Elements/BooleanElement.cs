/*
 * Models a checkbox field that has no arguments and always passes validation. Its value "on" is
 * turned into the checked attribute text for rendering. Filters become SQL conditions that test
 * the escaped value for equality or inequality, or test the field for NULL or empty text.
 */
using System.Collections.Generic;
using IxlaVo.AspNetCore.Services.DContent.Rules;
using Microsoft.AspNetCore.Mvc.Rendering;
using Newtonsoft.Json;

namespace IxlaVo.AspNetCore.Services.DContent.Elements
{

    public class BooleanElement : BaseElement
    {
        public BooleanElement()
        {
            
        }
        public override string Name
        {
            get { return "boolean"; }
        }

        public override IEnumerable<string> ArgumentNames
        {
            get
            {
                // No arguments exist, so EmptyArgs on this type yields an empty sequence.
                return new string[] {};
            }
        }

        public override string SerializedArgs
        {
            get
            {
                // Serializes whatever Args holds; an instance built by the list overload of New
                // has an empty list, which gives "[]".
                return JsonConvert.SerializeObject(Args);
            }
        }

        public override BaseElement New(string value, IEnumerable<Arg> args)
        {
            // The passed args are ignored and an empty list is stored instead, which matches the
            // empty ArgumentNames.
            return new BooleanElement() {Value = value, Args = new List<Arg>()};
        }

        public string BoolValue
        {
            get
            {
                // A submitted checkbox sends "on", which maps to the checked attribute. Any other
                // value, including null, gives an empty string, e.g. "off" renders unchecked.
                if (Value == "on")
                    return "checked";
                return string.Empty;
            }
        }

        public override BaseElement New(string value, string serializedArgs)
        {
            // The Args are taken exactly as stored in the JSON, without the reduction done by the
            // list overload.
            IEnumerable<Arg> args = JsonConvert.DeserializeObject<IEnumerable<Arg>>(serializedArgs);
            return new BooleanElement { Value = value, Args = args };
        }

        public override bool Validate()
        {
            // With no arguments there is nothing to check, so every value is accepted.
            return true;
        }

        public override string FilterValue(string fieldname, FilterType filter, string value)
        {
            // The value is escaped before it is placed between single quotes, so a quote in the
            // input cannot end the literal.
            value = EscapeSqlValue(value);
            string val = "";
            // Each filter produces either "= 'value'" or "<> 'value'", or a NULL or empty-text
            // test that ignores the value. For example, IS_EQUAL_TO with value on and field f
            // gives f = 'on'.
            switch (filter)
            {
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_EQUAL_TO:
                    val = fieldname + " = '" + value + "'";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_NOT_EQUAL_TO:
                    val = fieldname + " <> '" + value + "'";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_LESS_THAN:
                    val = fieldname + " <> '" + value + "'";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_LESS_THAN_OR_EQUAL_TO:
                    val = fieldname + " = '" + value + "'";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_GREATER_THAN:
                    val = fieldname + " <> '" + value + "'";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_GREATER_THAN_OR_EQUAL_TO:
                    val = fieldname + " = '" + value + "'";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.CONTAINS:
                    val = fieldname + " = '" + value + "'";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.DOES_NOT_CONTAIN:
                    val = fieldname + " <> '" + value + "'";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.BEGIN_WITH:
                    val = fieldname + " = '" + value + "'";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.END_WITH:
                    val = fieldname + " = '" + value + "'";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_NULL:
                    val = fieldname + " IS NULL";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_NOT_NULL:
                    val = fieldname + " IS NOT NULL";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_EMPTY:
                    val = fieldname + " = ''";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_NOT_EMPTY:
                    val = fieldname + " <> ''";
                    break;
            }
            // A filter with no case here leaves the result as an empty string.
            return val;
        }
    }
}
