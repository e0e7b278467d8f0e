/*
 * Base for typed content fields. A subclass names its type, lists its argument names, checks Value
 * against its Args, and builds new instances from a value plus args given either as a list or as
 * JSON text. It also turns a filter choice into SQL condition text, escaping the value with
 * EscapeSqlValue, and supplies the sort expression on the ids alias.
 */
using System.Collections.Generic;
using System.Linq;
using IxlaVo.AspNetCore.Services.DContent.Rules;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Localization;

namespace IxlaVo.AspNetCore.Services.DContent.Elements
{
    public abstract class BaseElement
    {
        public virtual IStringLocalizer Localizer { get; set; }
        public IEnumerable<Arg> Args { get; set; }
        public virtual ICategory CategoryManager { get; set; }
        public virtual string Value { get; set; }
        public virtual int Priority { get; set; }
        public virtual string Slug { get; set; }
        public virtual string Title { get; set; }
        public virtual string ValidationMessage { get; set; }
        public virtual bool ShowValidation { get; set; }
        
        public abstract string Name { get; }
        public abstract IEnumerable<string> ArgumentNames { get; }
        public abstract string SerializedArgs { get; }
        
        public abstract bool Validate();
        
        public abstract BaseElement New(string value, IEnumerable<Arg> args);
        public abstract BaseElement New(string value, string serializedArgs);

        protected IEnumerable<Arg> EmptyArgs()
        {
            // Yields one Arg per argument name, each with an empty value, so the New overloads
            // that read args by position have a full set.
            return ArgumentNames.Select(s => new Arg() { Name = s, Value = string.Empty});
        }

        protected static string EscapeSqlValue(string value)
        {
            // Doubles backslashes and single quotes, so it's becomes it''s inside a quoted SQL
            // literal; a null value stays null.
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        public abstract string FilterValue(string fieldname, FilterType filter, string value);

        public virtual string OrderValue(string fieldname)
        {
            // The default sort is the raw field on the ids alias; the date elements override this
            // to sort by parsed dates.
            return "ids." + fieldname;
        }
    }
}
