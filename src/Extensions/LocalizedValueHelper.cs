/*
 * Maintains a JSON-wrapped list of per-language values. New creates one entry per given language,
 * putting the value under the matching language and empty strings under the rest. Set returns a
 * new wrapper with that language's value replaced or appended. Get reads a language's value,
 * giving an empty string when the wrapper, its list or the language is absent.
 */
using IxlaVo.AspNetCore.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxlaVo.AspNetCore.Extensions
{
    public static class LocalizedValueHelper
    {
        public static JsonObject<IEnumerable<LocalizedValue>> New(this string value, string lang, IEnumerable<string> languages)
        {
            return new JsonObject<IEnumerable<LocalizedValue>>(
                                    languages.Select(s => new LocalizedValue {
                                        Lang = s
                                        ,
                                        Value = s == lang ? value : string.Empty
                                    }));
        }

        public static JsonObject<IEnumerable<LocalizedValue>> Set(this JsonObject<IEnumerable<LocalizedValue>> vals, string value, string lang)
        {
            var res = vals.Object.Select(s => new LocalizedValue
            {
                Lang = s.Lang,
                Value = s.Lang == lang ? value : s.Value
            }).ToList();

            // A language missing from the list is appended, e.g. setting "fr" on [en, de] yields
            // [en, de, fr]; otherwise every matching entry holds the new value.
            if (res.FirstOrDefault(x => x.Lang == lang) == null)
            {
                res.Add(new LocalizedValue { Lang = lang, Value = value });
            }
            else
            {
                foreach (var item in res)
                {
                    if (item.Lang == lang) item.Value = value;
                }
            }

            return new JsonObject<IEnumerable<LocalizedValue>>(res);
        }

        public static string Get(this JsonObject<IEnumerable<LocalizedValue>> vals, string lang)
        {
            if (vals == null || vals.Object == null)
                return string.Empty;

            // Language codes are compared case-sensitively, and only the first matching entry is
            // returned.
            var res = vals.Object.FirstOrDefault(x => x.Lang == lang);
            if (res != null) return res.Value;
            return string.Empty;
        }
    }
}
