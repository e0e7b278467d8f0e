/*
 * Declares a cache contract for string key-value pairs, with a bulk Load, an IsLoaded flag and
 * three Flush overloads.
 */
using System.Collections.Generic;

namespace IxlaVo.AspNetCore.Services.Localizer
{
    public interface IMemoryCache
    {
        void Flush(string culture, string name);
        void Flush(string culture);
        void Flush();
        bool IsLoaded { get; }
        void Load(Dictionary<string, string> values);
    }
}
