/*
 * Models a category picker with a single "required" argument; callers fill the Categories list for
 * display. The list overload of New reduces the incoming args to that one argument, and Validate
 * rejects an empty value when it is set to "true". Filters become SQL text: ordering filters
 * compare text lengths, matching filters use LIKE, and the rest test equality, NULL or empty text.
 */
using System.Collections.Generic;
using System.Linq;
using IxlaVo.AspNetCore.Services.DContent.Rules;
using Microsoft.AspNetCore.Mvc.Rendering;
using Newtonsoft.Json;

namespace IxlaVo.AspNetCore.Services.DContent.Elements
{
    public class CategoryElement : BaseElement
    {
        /// <summary>
        /// The order of this list is the order EmptyArgs follows, and the list overload of New
        /// reads position 0 as required.
        /// </summary>
        private IEnumerable<string> _args = new string[] { "required" };

        public override string Name
        {
            get { return "category"; }
        }

        public override IEnumerable<string> ArgumentNames
        {
            get
            {
                return _args;
            }
        }

        public override string SerializedArgs
        {
            get
            {
                return JsonConvert.SerializeObject(Args);
            }
        }

        /// <summary>
        /// Select list items for the picker; nothing in this class fills or reads this list.
        /// </summary>
        public IList<SelectListItem> Categories { get; set; }

        public CategoryElement()
        {
            
        }

        public override BaseElement New(string value, string serializedArgs)
        {
            IEnumerable<Arg> args = JsonConvert.DeserializeObject<IEnumerable<Arg>>(serializedArgs);
            // Args are kept as stored in the JSON, so their names and count are not normalized
            // here.
            return new CategoryElement { Value = value, Args = args };
        }

        public override string FilterValue(string fieldname, FilterType filter, string value)
        {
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
                    // The ordering filters compare lengths, not text. For example, IS_LESS_THAN
                    // with value abc gives CHAR_LENGTH(f) < CHAR_LENGTH('abc'), which matches any
                    // value shorter than three characters.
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
                    // The value is wrapped in % wildcards, so CONTAINS with x becomes f LIKE
                    // '%x%'. The begin and end variants below put the wildcard on only one side.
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

        public override BaseElement New(string value, IEnumerable<Arg> args)
        {
            // A null or empty list is replaced by one empty required arg, so ElementAt(0) below
            // always finds an element.
            if (args == null || args.Count() < 1)
            {
                args = EmptyArgs();
            }

            List<Arg> lstArgs = new List<Arg>();
            // Only the first arg's value is kept, and it is renamed to required. For example, [{x,
            // true}, {y, 5}] becomes [{required, true}].
            lstArgs.Add(new Arg { Name = "required", Value = args.ElementAt(0).Value });

            return new CategoryElement { Value = value, Args = lstArgs };
        }

        public override bool Validate()
        {
            bool valid = true;
            // Localizer must be set before this runs with a required arg, because the failure
            // message is looked up through it.
            foreach (Arg arg in Args)
            {
                // Only the exact text "true" turns the check on; "True" or "1" leave an empty
                // value valid.
                if (arg.Name == "required" && arg.Value == "true" && string.IsNullOrEmpty(Value))
                {
                    valid = false;
                    ValidationMessage = Localizer["Required"];
                }
                // The loop stops at the first failure, so ValidationMessage holds that failure's
                // message.
                if (!valid)
                    break;
            }

            return valid;
        }
    }
}
