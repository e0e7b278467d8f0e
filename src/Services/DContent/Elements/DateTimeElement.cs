/*
 * Models a date-and-time field with three positional arguments: required, min-date and max-date.
 * Validate rejects text that DateTime.TryParse cannot read. It then checks the arguments in order
 * and stops at the first failure, whose localized message stays in ValidationMessage. Filters and
 * sorting parse the stored text with MySQL STR_TO_DATE using the pattern day.month.year
 * hours:minutes:seconds, so the SQL side expects values stored in that form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaVo.AspNetCore.Services.DContent.Rules;
using Newtonsoft.Json;

namespace IxlaVo.AspNetCore.Services.DContent.Elements
{
    public class DateTimeElement : BaseElement
    {
        /// <summary>
        /// This order is the positional layout that the list overload of New reads and that
        /// EmptyArgs produces.
        /// </summary>
        private IEnumerable<string> _args = new string[] { "required", "min-date", "max-date" };
        
        public DateTimeElement(){}
        
        public override string Name
        {
            get { return "datetime"; }
        }

        public override IEnumerable<string> ArgumentNames
        {
            get { return _args; }
        }

        public override string SerializedArgs
        {
            get
            {
                return JsonConvert.SerializeObject(Args);
            }
        }

        public override BaseElement New(string value, IEnumerable<Arg> args)
        {
            // With fewer than three args, three empty ones are used instead, so the positional
            // reads below always succeed.
            if (args == null || args.Count() < 3)
            {
                args = EmptyArgs();
            }

            // The args are rebuilt by position under fixed names. For example, [false, "",
            // 31.12.2030 23:59:59] gives required=false, no min-date and that max-date; any extra
            // args are dropped.
            List<Arg> lstArgs = new List<Arg>();
            lstArgs.Add(new Arg { Name = "required", Value = args.ElementAt(0).Value });
            lstArgs.Add(new Arg { Name = "min-date", Value = args.ElementAt(1).Value });
            lstArgs.Add(new Arg { Name = "max-date", Value = args.ElementAt(2).Value });
            
            
            return new DateTimeElement { Value = value, Args = lstArgs };
        }
        
        public override BaseElement New(string value, string serializedArgs)
        {
            IEnumerable<Arg> args = JsonConvert.DeserializeObject<IEnumerable<Arg>>(serializedArgs);
            // Args from the JSON are kept as stored, without the positional renaming.
            return new DateTimeElement { Value = value, Args = args };
        }
        
        public override bool Validate()
        {
            // DateTime.TryParse reads the value using the current culture. An empty value skips
            // this check and is left to the required rule.
            if (!string.IsNullOrEmpty(Value) && !DateTime.TryParse(Value, out _))
            {
                ValidationMessage = Localizer["Invalid value"];
                return false;
            }

            bool valid = true;
            // Localizer must be set before validation, because every failure message is looked up
            // through it.
            foreach (Arg arg in Args)
            {
                if (arg.Name == "required" && arg.Value == "true" && string.IsNullOrEmpty(Value))
                {
                    valid = false;
                    ValidationMessage = Localizer["Required"];
                }
                else if(arg.Name == "min-date" && !string.IsNullOrEmpty(Value) && !string.IsNullOrEmpty(arg.Value) && DateTime.TryParse(arg.Value, out DateTime minDate))
                {
                    if(DateTime.TryParse(Value, out DateTime date))
                    {
                        // The comparison includes the time of day and is strict. For example, with
                        // min-date 01.01.2020 10:00:00, the value 01.01.2020 09:59:59 fails, and
                        // exactly 10:00:00 passes.
                        if (date < minDate)
                        {
                            valid = false;
                            ValidationMessage = Localizer["Date too low"];
                        }
                    }
                    else
                    {
                        valid = false;
                        ValidationMessage = Localizer["Invalid value"];
                    }
                }
                else if (arg.Name == "max-date" && !string.IsNullOrEmpty(Value) && !string.IsNullOrEmpty(arg.Value) && DateTime.TryParse(arg.Value, out DateTime maxDate))
                {
                    if(DateTime.TryParse(Value, out DateTime date))
                    {
                        // The comparison is strict, so a value equal to max-date is accepted.
                        if (date > maxDate)
                        {
                            valid = false;
                            ValidationMessage = Localizer["Date too high"];
                        }
                    }
                    else
                    {
                        valid = false;
                        ValidationMessage = Localizer["Invalid value"];
                    }
                }
                
                // The loop stops at the first failure, so that failure's message is the one left
                // in ValidationMessage.
                if (!valid)
                    break;
            }

            return valid;
        }
        
        
        public override string FilterValue(string fieldname, FilterType filter, string value)
        {
            // The value is escaped before being placed between single quotes inside STR_TO_DATE.
            value = EscapeSqlValue(value);
            string val = "";
            switch (filter)
            {
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_EQUAL_TO:
                    // Both sides are parsed with '%d.%m.%Y %H:%i:%s', so 05.03.2021 14:30:00 means
                    // 5 March 2021 at 14:30. The comparison therefore follows time order, not text
                    // order.
                    val = "str_to_date(" + fieldname + ",'%d.%m.%Y %H:%i:%s') = str_to_date('" + value + "','%d.%m.%Y %H:%i:%s')";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_NOT_EQUAL_TO:
                    val = "str_to_date(" + fieldname + ",'%d.%m.%Y %H:%i:%s') <> str_to_date('" + value + "','%d.%m.%Y %H:%i:%s')";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_LESS_THAN:
                    val = "str_to_date(" + fieldname + ",'%d.%m.%Y %H:%i:%s') < str_to_date('" + value + "','%d.%m.%Y %H:%i:%s')";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_LESS_THAN_OR_EQUAL_TO:
                    val = "str_to_date(" + fieldname + ",'%d.%m.%Y %H:%i:%s') <= str_to_date('" + value + "','%d.%m.%Y %H:%i:%s')";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_GREATER_THAN:
                    val = "str_to_date(" + fieldname + ",'%d.%m.%Y %H:%i:%s') > str_to_date('" + value + "','%d.%m.%Y %H:%i:%s')";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.IS_GREATER_THAN_OR_EQUAL_TO:
                    val = "str_to_date(" + fieldname + ",'%d.%m.%Y %H:%i:%s') >= str_to_date('" + value + "','%d.%m.%Y %H:%i:%s')";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.CONTAINS:
                    val = "str_to_date(" + fieldname + ",'%d.%m.%Y %H:%i:%s') = str_to_date('" + value + "','%d.%m.%Y %H:%i:%s')";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.DOES_NOT_CONTAIN:
                    val = "str_to_date(" + fieldname + ",'%d.%m.%Y %H:%i:%s') <> str_to_date('" + value + "','%d.%m.%Y %H:%i:%s')";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.BEGIN_WITH:
                    val = "str_to_date(" + fieldname + ",'%d.%m.%Y %H:%i:%s') = str_to_date('" + value + "','%d.%m.%Y %H:%i:%s')";
                    break;
                case IxlaVo.AspNetCore.Services.DContent.Rules.FilterType.END_WITH:
                    val = "str_to_date(" + fieldname + ",'%d.%m.%Y %H:%i:%s') <> str_to_date('" + value + "','%d.%m.%Y %H:%i:%s')";
                    break;
                // The NULL and empty tests work on the raw column, without date conversion.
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
        
        public override string OrderValue(string fieldname)
        {
            // A NULL field is replaced by the text '01.01.0001' and then parsed with the same
            // date-and-time pattern used by the filters.
            return "STR_TO_DATE(IF(ids." + fieldname + " IS NULL, '01.01.0001', ids." + fieldname + "),'%d.%m.%Y %H:%i:%s')";
        }
        
    }
}
