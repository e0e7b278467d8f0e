/*
 * Stores, edits and reads localized strings kept as Resource rows tied to Culture rows through
 * LocalizationDbContext, scoped to the language of the current request. Database lookups match on
 * that request's two-letter language, while the memory cache entries it clears or sets use the
 * full CultureInfo.CurrentCulture name under a "localization." prefix. Every write that saves to
 * the database then calls ForgetAllStrings, so the lists that DbStringLocalizer.GetAllStrings
 * keeps in the same cache are rebuilt on the next read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Extensions.Localization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Hosting;

namespace IxlaVo.AspNetCore.Services.Localizer
{
    public class LocalizationManager : ILocalizationManager
    {
        private readonly Settings _settings;
        private readonly LocalizationDbContext _db;
        private readonly IHttpContextAccessor _httpContext;
        private readonly Microsoft.Extensions.Caching.Memory.IMemoryCache _memoryCache;     
		
        /// <summary>
        /// Reads the culture chosen by the request localization feature and keeps only its
        /// lowercased two-letter language, so "en-US" becomes "en"; it needs an active HttpContext
        /// that carries that feature.
        /// </summary>
        private string Lang => _httpContext.HttpContext.Features.Get<Microsoft.AspNetCore.Localization.IRequestCultureFeature>().RequestCulture.Culture.TwoLetterISOLanguageName.ToLower();

        public LocalizationManager(IOptions<Settings> settings, LocalizationDbContext context, IHttpContextAccessor httpContext,
            IStringLocalizer localizer, Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache)
        {
            _settings = settings.Value;
            _db = context;
            _httpContext = httpContext;
            _memoryCache = memoryCache;
        }

        public void AddOrUpdate(string key, string value)
        {
            // A null value is stored as an empty string, which lets the Trim calls below run.
            if (value == null)
                value = string.Empty;

            var c = _db.Cultures.FirstOrDefault(x => x.Name == Lang);
            // If no Culture row has the request's language, nothing is cached or saved.
            if (c == null)
                return;

            var GlobalKey = "localization." + CultureInfo.CurrentCulture.Name + "."+key;
            // The cache holds the trimmed value at once, so readers of this key see it before the
            // database save below completes.
            if (_memoryCache != null)
            {
                _memoryCache.Remove(GlobalKey); // Delete the old key
                _memoryCache.Set(GlobalKey, value.Trim()); // Set new key
            }

            // Keys are matched after trimming both sides, so " title" and "title" are the same
            // resource.
            var k = _db.Resources.FirstOrDefault(x => x.Key.Trim() == key.Trim() && x.Culture.Name == Lang);
            if (k == null)
            {
                k = new Resource
                {
                    Key = key.Trim(),
                    Value = value.Trim(),
                    CultureId = c.Id
                };
                _db.Add(k);
            }
            else
            {
                k.Value = value.Trim();
                _db.Update(k);
            }
            _db.SaveChanges();
            ForgetAllStrings();
        }

        /// <summary>
        /// Drops the lists that DbStringLocalizer.GetAllStrings caches for the current culture, so
        /// they are read again.
        /// </summary>
        private void ForgetAllStrings()
        {
            _memoryCache?.Remove(DbStringLocalizer.AllStringsKey(CultureInfo.CurrentCulture.Name, false));
            _memoryCache?.Remove(DbStringLocalizer.AllStringsKey(CultureInfo.CurrentCulture.Name, true));
        }

        /// <summary>
        /// Distinct keys across all cultures, so a key present in any language is listed even when
        /// the current one lacks it.
        /// </summary>
        public IQueryable<String> GetKeys() => _db.Resources.OrderBy(x => x.Key).Select(s => s.Key).Distinct();

        public IEnumerable<string> GetLanguages()
        {
            return _db.Cultures.Select(s => s.Name).ToList();
        }

        public void Remove(int id)
        {
            // An id with no row makes this a no-op; the cache and the lists are left as they are.
            var r = _db.Resources.Include(s => s.Culture).FirstOrDefault(x => x.Id == id);
            if (r != null)
            {
                if (_memoryCache != null)
                {
                    // Uses the same "localization." + culture name + "." + key form that
                    // AddOrUpdate sets.
                    var GlobalKey = CultureInfo.CurrentCulture.Name + "." + r.Key;
                    _memoryCache.Remove("localization." + GlobalKey);
                }
                _db.Remove(r);
                _db.SaveChanges();
                ForgetAllStrings();
            }
        }

        public IQueryable<Resource> GetResources()
        {
            var culture = _db.Cultures.FirstOrDefault(x => x.Name == Lang);
            // An unknown language yields an empty query rather than null.
            if (culture == null)
                return new List<Resource>().AsQueryable();
            var list = GetKeys();
            // Left join of every known key to this culture's rows: with keys "a" and "b" and only
            // "a" translated here, "b" comes back with Id 0 and an empty Value, so callers can
            // tell untranslated keys by Id 0.
            var resources = from k in list
                        join grp in _db.Resources.Where(x => x.CultureId == culture.Id) on k equals grp.Key into grpOut
                        from g in grpOut.DefaultIfEmpty()
                        select (new Resource { Id = g == null ? 0 : g.Id, CultureId = culture.Id, Key = k, Value = g == null ? string.Empty : g.Value });
            return resources;
        }

        public string FindKeyByValue(string value)
        {
            // Returns the first resource in the current language whose trimmed value equals the
            // trimmed input; with several matches the one picked is whichever the database returns
            // first.
            var result = (from r in _db.Resources
                          join l in _db.Cultures on r.CultureId equals l.Id
                          where r.Value.Trim() == value.Trim() && l.Name == Lang
                          select (r)
                         ).FirstOrDefault();

            if (result != null)
                return result.Key;

            // An empty string, not null, signals that no key was found.
            return string.Empty;
        }

        public string GetValue(string key)
        {
            var result = (from r in _db.Resources
                          join l in _db.Cultures on r.CultureId equals l.Id
                          where r.Key.Trim() == key.Trim() && l.Name == Lang
                          select (r)
                         ).FirstOrDefault();

            if (result != null)
                return result.Value;

            // An empty string is returned both for a missing key and for a key stored with an
            // empty value.
            return string.Empty;
        }

        public IEnumerable<Culture> GetCurtures()
        {
            // Returns the DbSet itself, so each enumeration runs a new query.
            return _db.Cultures;
        }

        public void AddCurlture(string name)
        {
            var c = _db.Cultures.FirstOrDefault(x => x.Name == name);
            // Adding a name that already exists does nothing, which keeps culture names unique
            // through this method.
            if (c != null)
                return;

            c = new Culture { Name = name };
            _db.Add(c);
            _db.SaveChanges();
        }

        public IEnumerable<ResourceItem> Export()
        {
            // Deferred query of the current language's pairs ordered by key; it runs when the
            // caller enumerates it.
            return _db.Resources.Include(x => x.Culture).Where(x => x.Culture.Name == Lang).OrderBy(x => x.Key).Select(s => new ResourceItem { Key = s.Key, Value = s.Value });
        }

        /// <summary>
        /// Returns the items that already exist and were not replaced. All writes share one
        /// transaction, so any exception rolls back every item, and then every item is returned.
        /// </summary>
        public IEnumerable<ResourceItem> Import(IEnumerable<ResourceItem> data, bool replace)
        {
            var failed = new List<ResourceItem>();
            using (IDbContextTransaction transaction = _db.Database.BeginTransaction())
            {
                try
                {
                    var culture = _db.Cultures.FirstOrDefault(x => x.Name == Lang);
                    // data is enumerated in memory and joined to this culture's rows by exact key,
                    // with no trimming, unlike AddOrUpdate. If the language has no Culture row,
                    // culture is null, the access to culture.Id throws inside the try, and every
                    // item is returned.
                    var matches = from d in data
                              join grp in _db.Resources.Where(x => x.CultureId == culture.Id) on d.Key equals grp.Key into grpOut
                              from g in grpOut.DefaultIfEmpty()
                              select new { d, g, exists = g != null };

                    foreach (var item in matches.ToList())
                    {
                        if (!item.exists)
                        {
                            _db.Add(new Resource
                            {
                                Key = item.d.Key,
                                Value = item.d.Value,
                                CultureId = culture.Id
                            });
                        }
                        else
                        {
                            // The cached entry for an existing key is dropped even when replace is
                            // false and the row is left unchanged.
                            if (_memoryCache != null)
                            {
                                var GlobalKey = CultureInfo.CurrentCulture.Name + "." + item.d.Key;
                                _memoryCache.Remove("localization." + GlobalKey); // Delete the old key
                            }

                            var result = _db.Resources.FirstOrDefault(x=>x.Id == item.g.Id);
                            if (result != null &&replace)
                            {
                                result.Value = item.d.Value;
                                _db.Update(result);
                            }
                            else
                            {
                                // Existing keys that were not replaced are reported back to the
                                // caller with the incoming value.
                                failed.Add(new ResourceItem { Key = item.d.Key, Value = item.d.Value });
                            }
                        }
                        // Saving per item still sits inside the one transaction, so nothing is
                        // kept until Commit.
                        _db.SaveChanges();
                    }
                    transaction.Commit();
                    // Runs only after a successful commit, so a rolled-back import leaves the
                    // cached lists in place.
                    ForgetAllStrings();
                }
                catch (Exception)
                {
                    transaction.Rollback();
                    // On any failure the whole input is reported, because the rollback undid every
                    // item, including new ones.
                    failed = data.ToList();
                }
            }
            return failed;
        }

    }
}
