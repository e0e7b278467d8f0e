/*
 * Resolves interface strings for one culture by matching culture name and key in the Resources
 * table of LocalizationDbContext, and memoizes results in an optional IMemoryCache. The indexers
 * go through GetString, which checks the cache before ReadString queries the database;
 * GetAllStrings wraps ReadAllStrings the same way. Without a cache every call goes to the
 * database. WithCulture returns a new instance sharing the same context and cache, so entries are
 * kept apart only by the culture name inside each key.
 */
using IxlaVo.AspNetCore.Extensions.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxlaVo.AspNetCore.Extensions.Localization
{
    /// <summary>
    /// Looks up interface strings for its culture (from WithCulture, else CultureInfo.CurrentCulture)
    /// in the database and caches each lookup for 30 days.
    /// </summary>
    public class DbStringLocalizer : IStringLocalizer
    {
        private readonly LocalizationDbContext _db;
        private readonly IMemoryCache _cache;
        private readonly CultureInfo _culture;

        public DbStringLocalizer(
            LocalizationDbContext db,
            IMemoryCache cache,
            CultureInfo culture = null)
        {
            _db = db;
            _cache = cache;
            _culture = culture;
        }

        /// <summary>
        /// Read on every lookup, so a localizer built without a culture follows the current culture
        /// as it changes.
        /// </summary>
        private CultureInfo TargetCulture => _culture ?? CultureInfo.CurrentCulture;

        /// <summary>
        /// The cache key of GetAllStrings' list for a culture.
        /// </summary>
        internal static string AllStringsKey(string cultureName, bool includeAncestorCultures) => $"localization-{cultureName}-{includeAncestorCultures.ToString().ToLower()}";

        public LocalizedString this[string name]
        {
            get
            {
                var value = GetString(name);
                // A missing string falls back to the key itself and is flagged as not found, so
                // callers still get displayable text.
                return new LocalizedString(name, value ?? name, value == null);
            }
        }

        public LocalizedString this[string name, params object[] arguments]
        {
            get
            {
                var value = GetString(name);
                // The fallback key also serves as the format string: key "Hi {0}" with argument
                // "Ann" gives "Hi Ann" when no row exists.
                var actualValue = string.Format(value ?? name, arguments);
                return new LocalizedString(name, actualValue, value == null);
            }
        }

        public IStringLocalizer WithCulture(CultureInfo culture)
        {
            return new DbStringLocalizer(_db, _cache, culture);
        }

        public IEnumerable<LocalizedString> GetAllStrings(bool includeAncestorCultures)
        {
            if (_cache == null) return ReadAllStrings(includeAncestorCultures);
            
            // Example key: culture en-US with includeAncestorCultures true gives
            // localization-en-US-true.
            var key = AllStringsKey(TargetCulture.Name, includeAncestorCultures);

            IEnumerable<LocalizedString> localizations = null;
            if (!_cache.TryGetValue(key, out localizations))
            {
                // ToList runs the query now, so the cache holds a fixed list rather than a
                // deferred query against this instance's context.
                localizations = ReadAllStrings(includeAncestorCultures).ToList();

                if (_cache != null)
                    _cache.Set(key, localizations, new MemoryCacheEntryOptions().SetAbsoluteExpiration(TimeSpan.FromDays(30)));
            }
            return localizations ?? new List<LocalizedString>();            
        }

        private IEnumerable<LocalizedString> ReadAllStrings(bool includeAncestorCultures)
        {
            // Only rows whose culture name equals the target name exactly are returned, and
            // nothing runs until the result is enumerated.
            var result = _db.Resources.Include(r => r.Culture).Where(r => r.Culture.Name == TargetCulture.Name)
                            .Select(r => new LocalizedString(r.Key, r.Value));
            return result;
        }

        private string GetString(string name)
        {
            if (_cache == null) return ReadString(name);

            var cultureKey = $"{TargetCulture.Name}.{name}";
            // Keys look like localization.de-DE.Welcome. A null from ReadString is stored too, so
            // a missing key keeps returning the fallback until the 30-day expiry, even if a row is
            // added meanwhile.
            if (!_cache.TryGetValue($"localization.{cultureKey}", out string value))
            {
                value = ReadString(name);
                _cache.Set($"localization.{cultureKey}", value, new MemoryCacheEntryOptions().SetAbsoluteExpiration(TimeSpan.FromDays(30)));
            }
            return value;
        }

        private string ReadString(string name)
        {
            var value = _db.Resources.Include(r => r.Culture)
                .Where(r => r.Culture.Name == TargetCulture.Name && r.Key == name).FirstOrDefault()?.Value;
            return value;
        }
    }
}
