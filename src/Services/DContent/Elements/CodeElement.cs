/*
 * Models a code field that declares no argument names but still honors a "required" arg if one is
 * present in Args. Instances come from either a list of args or JSON text. Filters become SQL text
 * in which ordering filters compare text lengths, matching filters use LIKE, and the rest test
 * equality, NULL or empty text.
 */
using System.Collections.Generic;
using System.Linq;
using IxlaVo.AspNetCore.Services.DContent.Rules;
using Newtonsoft.Json;

namespace IxlaVo.AspNetCore.Services.DContent.Elements
{
    public class CodeElement : BaseElement
    {
        public override string Name
        {
            get { return "code"; }
        }

        public override IEnumerable<string> ArgumentNames
        {
            get
            {
                // Since this list is empty, EmptyArgs on this type returns no args at all.
                return new string[] {};
            }
        }

        public override string SerializedArgs
        {
            get
            {
                // Args are serialized as they stand; a null Args gives the JSON text null.
                return JsonConvert.SerializeObject(Args);
            }
        }

        public override BaseElement New(string value, IEnumerable<Arg> args)
        {
            // With fewer than four args the list is replaced by EmptyArgs, which is empty here.
            // For example, two given args leave the new instance with no args, while four or more
            // are kept unchanged.
            if (args == null || args.Count() < 4)
            {
                args = EmptyArgs();
            }

            return new CodeElement { Value = value, Args = args };
        }

        public override BaseElement New(string value, string serializedArgs)
        {
            IEnumerable<Arg> args = JsonConvert.DeserializeObject<IEnumerable<Arg>>(serializedArgs);
            // Args from the JSON are kept unchanged, including any required entry.
            return new CodeElement { Value = value, Args = args };
        }

        public override bool Validate()
        {
            bool valid = true;
            // Only an arg named required with value "true" can fail; with no args, every value
            // passes.
            foreach (Arg arg in Args)
            {
                if (arg.Name == "required" && arg.Value == "true" && string.IsNullOrEmpty(Value))
                {
                    valid = false;
                    // Localizer must be set before validation, because the failure message is
                    // looked up through it.
                    ValidationMessage = Localizer["Required"];
                }
                // The loop stops at the first failure, so ValidationMessage holds that failure's
                // message.
                if (!valid)
                    break;
            }

            return valid;
        }

        public override string FilterValue(string fieldname, FilterType filter, string value)
        {
            // The value is escaped before being placed between single quotes in any of the
            // conditions below.
            value = EscapeSqlValue(value);
            string val = "";
            switch (filter)
            {
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_EQUAL_TO:
                    val = fieldname + " = '" + value + "'";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_NOT_EQUAL_TO:
                    val = fieldname + " <> '" + value + "'";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_LESS_THAN:
                    // The ordering filters compare character counts. For example, IS_GREATER_THAN
                    // with value ab gives CHAR_LENGTH(f) > CHAR_LENGTH('ab').
                    val = "CHAR_LENGTH(" + fieldname + ") < CHAR_LENGTH('" + value + "')";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_LESS_THAN_OR_EQUAL_TO:
                    val = "CHAR_LENGTH(" + fieldname + ") <= CHAR_LENGTH('" + value + "')";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_GREATER_THAN:
                    val = "CHAR_LENGTH(" + fieldname + ") > CHAR_LENGTH('" + value + "')";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_GREATER_THAN_OR_EQUAL_TO:
                    val = "CHAR_LENGTH(" + fieldname + ") >= CHAR_LENGTH('" + value + "')";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.CONTAINS:
                    // The LIKE patterns put % around the value, or before or after it for END_WITH
                    // and BEGIN_WITH. For example, BEGIN_WITH x gives f LIKE 'x%'.
                    val = fieldname + " LIKE '%" + value + "%'";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.DOES_NOT_CONTAIN:
                    val = fieldname + " NOT LIKE '%" + value + "%'";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.BEGIN_WITH:
                    val = fieldname + " LIKE '" + value + "%'";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.END_WITH:
                    val = fieldname + " LIKE '%" + value + "'";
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
