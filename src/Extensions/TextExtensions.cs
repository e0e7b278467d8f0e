using System;
using System.Collections.Generic;
using System.Linq;

namespace IxlaVo.AspNetCore.Extensions
{
    public static class TextExtensions
    {
        public static string ToCommaSeparated(this IEnumerable<string> items)
        {
            return string.Join(",", items);
        }

        /// <summary>
        /// Two digits, as dates and times are written: 5 gives "05".
        /// </summary>
        public static string CalendarPresentation(this int value)
        {
            return value.ToString("00");
        }

        /// <summary>
        /// Turns words into a boolean-mode full-text query that matches any word by its prefix:
        /// "red car" gives "red* car*". Boolean operators in the text are dropped.
        /// </summary>
        public static string AsFullTextSearchParameter(this string text)
        {
            var words = (text ?? string.Empty)
                .Split(new[] { ' ', '+', '-', '<', '>', '(', ')', '~', '*', '"', '@' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", words.Select(s => s + "*"));
        }
    }
}
