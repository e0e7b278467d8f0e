/*
 * Stores named HTML fragments for each language and places them on pages by URL, where a "*" page
 * row means every page. The language comes from the current request's culture, so almost every
 * query and cache key is scoped to it. AddOrUpdate saves a fragment in a transaction and keeps it
 * either on "*" or on specific URLs, then drops the cached page sets. GetPageContent serves
 * slug-keyed dictionaries per URL from the memory cache and fills misses through ReadPageContent.
 * Init seeds empty, unplaced rows for each configured language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using IxlaVo.AspNetCore.Models;
using IxlaVo.AspNetCore.Services;
using Microsoft.EntityFrameworkCore;
using IxlaVo.AspNetCore.Configurations;
using Microsoft.Extensions.Options;
using IxlaVo.AspNetCore.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Primitives;
using System.Threading;

namespace IxlaVo.AspNetCore.Services.RawContent
{
    public class RawContentManager : IRawContent, IManagedPageInjector
    {
        private readonly IHttpContextAccessor _httpContext;
        private readonly RawContentDbContext _db;
        private readonly Settings _settings;
        private readonly IOptions<Settings> _options;
        private readonly IMemoryCache _cache;

        /// <summary>
        /// Read fresh on each use from the request's IRequestCultureFeature, so it needs a current
        /// HTTP request with request localization; the result is a lowercased two-letter code such
        /// as "en".
        /// </summary>
        private string Lang => _httpContext.HttpContext.Features.Get<IRequestCultureFeature>().RequestCulture.Culture.TwoLetterISOLanguageName.ToLower();
        public string Name => "rawcontent";
        public string RebuildKey => "rebuild";

        public RawContentManager(RawContentDbContext db, IHttpContextAccessor httpContextAccessor, IOptions<Settings> options, IMemoryCache cache)
        {
            _httpContext = httpContextAccessor;
            _db = db;
            _settings = options.Value;
            _options = options;
            _cache = cache;
        }

        /// <summary>
        /// Returns the reloaded fragment with its page rows, or null when a new global fragment
        /// would duplicate a slug or when any step throws.
        /// </summary>
        public Models.RawContent AddOrUpdate(Models.RawContent content)
        {
            // Only a new fragment (empty Id) aimed at "*" is checked, and only against existing
            // "*" rows with the same slug in the current language; this check runs before the
            // transaction starts.
            if(content.Id == Guid.Empty && content.Url == "*")
            {
                var exists = _db.PageContents.Include(s => s.RawContent)
                    .FirstOrDefault(x => x.RawContent.Slug == content.Slug && x.Url == "*" && x.RawContent.Lang == Lang);
                if (exists != null) return null;
            }
            using(var trans = _db.Database.BeginTransaction())
            {
                try
                {
                    // Matches by Id or by slug in the current language; on an existing row only
                    // Description changes, while Slug and Lang stay as stored.
                    var rawContent = _db.RawContents.FirstOrDefault(x => x.Id == content.Id || (x.Slug == content.Slug && x.Lang == Lang));
                    if(rawContent != null)
                    {
                        rawContent.Description = content.Description;
                        _db.Update(rawContent);
                    }
                    else
                    {
                        // New rows always take the request language, overwriting whatever Lang the
                        // caller set.
                        content.Lang = Lang;
                        _db.Add(content);
                        rawContent = content;
                    }
                    _db.SaveChanges();
                    if (!string.IsNullOrEmpty(content.Url))
                    {
                        IEnumerable<PageContent> clean;

                        // Switching scope removes the other kind of row: a fragment on "/a" and
                        // "/b" saved with "*" ends with only its "*" row, and a "*" fragment saved
                        // with "/a" loses its "*" row.
                        if (content.Url == "*")
                        {
                            clean = _db.PageContents.Where(x => x.RawContentId == rawContent.Id && x.Url != "*");
                        }
                        else
                        {
                            clean = _db.PageContents.Where(x => x.RawContentId == rawContent.Id && x.Url == "*");
                        }
                        _db.RemoveRange(clean);
                        _db.SaveChanges();
                        // Upserts the single row for this exact URL, copying Place and HtmlValue
                        // from the input.
                        var pc = _db.PageContents.FirstOrDefault(x => x.RawContentId == rawContent.Id && x.Url == content.Url);
                        if (pc == null)
                        {
                            _db.Add(new PageContent { Html = content.HtmlValue, Place = content.Place, Url = content.Url, RawContentId = rawContent.Id });
                        }
                        else
                        {
                            pc.Place = content.Place;
                            pc.Html = content.HtmlValue;
                            _db.Update(pc);
                        }
                        _db.SaveChanges();
                    }
                    trans.Commit();

                    if(_cache != null)
                    {
                        // Key is "rawhtml.{lang}.{url}", e.g. "rawhtml.en./about". Sets cached
                        // under other urls merge "*" rows, so every set expires with the token.
                        _cache.Remove("rawhtml." + Lang + "." + content.Url);
                        ExpirePageSets();
                    }

                    return _db.RawContents.Include(s => s.PageContents).FirstOrDefault(x => x.Id == rawContent.Id);
                }
                catch (Exception)
                {
                    // Exceptions are swallowed after rollback, so callers cannot tell a failure
                    // from a rejected duplicate.
                    trans.Rollback();
                    return null;
                }
            }
        }

        /// <summary>
        /// Left-joins the given URLs in memory against this fragment's page rows, mapping each URL
        /// to its Place or 0 when it has no row; for example ["/a","/b"] with one "/a" row at Place
        /// 2 gives {"/a":2,"/b":0}. Dictionary.Add throws if a URL is listed twice or matches two
        /// rows.
        /// </summary>
        public Dictionary<string, int> GetUrlStatus(Guid id, IEnumerable<string> urls)
        {
            var rawContents = _db.PageContents.Where(x => x.RawContentId == id);
            var res = urls.GroupJoin(rawContents, u => u, p => p.Url, (u, grp) => new { u, grp })
                .SelectMany(a => a.grp.DefaultIfEmpty(), (a, g) => new { a.u, status = g == null ? 0 : g.Place })
                .ToList();
            var d = new Dictionary<string, int>();
            foreach (var i in res)
            {
                d.Add(i.u, i.status);
            }
            return d;
        }

        /// <summary>
        /// Fragment rows for the current language only, without any page data.
        /// </summary>
        public IQueryable<Models.RawContent> GetContents() => _db.RawContents.Where(x => x.Lang == Lang);

        /// <summary>
        /// Combines MySQL full-text MATCH on the description or page HTML with exact slug matches,
        /// then joins back to page rows, so a fragment appears once per page row and fragments
        /// without page rows are left out.
        /// </summary>
        public IQueryable<Models.RawContent> Search(string text, string url = "")
        {
            var query = @"
                SELECT r.Id FROM RawContents r 
                JOIN PageContents p ON r.Id=p.RawContentId
                WHERE 
                (MATCH(r.Description) AGAINST({0}) 
                OR MATCH(p.Html) AGAINST ({0})) AND r.Lang = {1}";
            if (!string.IsNullOrEmpty(url))
            {
                query += " AND p.Url = {2}";
            }


            var likeIdQuery = _db.RawContents.Where(x => x.Slug == text && x.Lang == Lang)
                .Select(s => s.Id);

            // The {0}..{2} placeholders are sent by FromSqlRaw as DbParameters rather than spliced
            // into the SQL; {2} is bound even when the URL clause is not appended.
            var ids = _db.RawContents.FromSqlRaw(query, text, Lang, url).Select(s => s.Id);

            var textIdsList = ids.Union(likeIdQuery);
            var textRes = from i in textIdsList
                          join r in _db.RawContents on i equals r.Id
                          select new { i, r };

            var res = from h in textRes
                      join p in _db.PageContents on h.r.Id equals p.RawContentId
                      select new Models.RawContent
                      {
                          Id = h.r.Id,
                          Url = p.Url,
                          Lang = h.r.Lang,
                          Description = h.r.Description,
                          HtmlValue = p.Html,
                          Place = p.Place,
                          Slug = h.r.Slug
                      };
            return res;
        }

        /// <summary>
        /// Missing ids are ignored; after deleting, every page set is expired so no cached page
        /// keeps the removed fragment.
        /// </summary>
        public void Remove(System.Guid id)
        {
            var v = _db.RawContents.FirstOrDefault(x => x.Id == id);
            if(v != null)
            {
                _db.Remove(v);
                _db.SaveChanges();
                if(_cache != null)
                {
                    _cache.Remove("rawhtml." + Lang + "." + v.Url);
                    ExpirePageSets();
                }
            }
        }

        /// <summary>
        /// Fills Place, HtmlValue and Url from the row for this exact URL; "*" is not used as a
        /// fallback, so a global fragment is found only when url is "*".
        /// </summary>
        public Models.RawContent Get(System.Guid id, string url)
        {
            var raw = _db.RawContents.FirstOrDefault(x => x.Id == id);
            var page = _db.PageContents.FirstOrDefault(x => x.RawContentId == id && x.Url == url);
            if (raw == null || page == null) return null;
            raw.Place = page.Place;
            raw.HtmlValue = page.Html;
            raw.Url = page.Url;
            return raw;
        }

        /// <summary>
        /// Same lookup as by id, but by slug within the current language.
        /// </summary>
        public Models.RawContent Get(string slug, string url)
        {
            var raw = _db.RawContents.FirstOrDefault(x => x.Slug == slug && x.Lang == Lang);
            if (raw == null) return null;
            var page = _db.PageContents.FirstOrDefault(x => x.RawContentId == raw.Id && x.Url == url);
            if (page == null) return null;
            raw.Place = page.Place;
            raw.HtmlValue = page.Html;
            raw.Url = page.Url;
            return raw;
        }

        /// <summary>
        /// Cancels the token that every cached page set was stored with.
        /// </summary>
        private void ExpirePageSets()
        {
            _cache.Get<CancellationTokenSource>("rawhtml")?.Cancel();
            _cache.Remove("rawhtml");
        }

        /// <summary>
        /// Collects rows for the URL plus all global "*" rows with Place above 0, so rows seeded by
        /// Init at Place 0 stay hidden until placed.
        /// </summary>
        private Dictionary<string, RawHtmlElement> ReadPageContent(string url)
        {
            var res = from c in _db.RawContents
                      join p in _db.PageContents on c.Id equals p.RawContentId
                      where (p.Url == url || p.Url == "*") && c.Lang == Lang && p.Place > 0
                      select new RawHtmlElement
                      {
                          Slug = c.Slug,
                          Html = p.Html,
                          Place = p.Place
                      };
            // ToDictionary throws if one slug yields two rows; AddOrUpdate's removal of "*" versus
            // per-URL rows keeps a slug on only one kind.
            var dic = res.ToDictionary(s => s.Slug, x => x);
            
            if (_cache != null)
            {
                // Stored until a fragment is saved or removed, which cancels the shared token.
                _cache.Set($"rawhtml.{Lang}.{url}", dic, new CancellationChangeToken(_cache.GetOrCreate("rawhtml", e => new CancellationTokenSource()).Token));
            }

            return dic;

        }

        public Dictionary<string, RawHtmlElement> GetPageContent(string url)
        {
            // An empty URL asks for the global "*" set.
            if (string.IsNullOrEmpty(url)) url = "*";
            if (_cache == null)
            {
                return ReadPageContent(url);
            }

            if (_cache.TryGetValue("rawhtml." + Lang + "." + url, out Dictionary<string, RawHtmlElement> res))
            {
                // An empty cached set counts as a miss, so a page with no fragments is read from
                // the database on each call.
                if (res == null || res.Count == 0)
                {
                    return ReadPageContent(url);
                }
                return res;
            }
            return ReadPageContent(url);
        }

        /// <summary>
        /// For each configured language, ensures the slug has a fragment and a page row on this URL
        /// or on "*"; any exception rolls back every language together and is swallowed.
        /// </summary>
        public void Init(string slug, string url)
        {
            using (var trans = _db.Database.BeginTransaction())
            {
                try
                {
                    var langs = _settings.GetLanguages();
                    foreach (var lang in langs)
                    {
                        var raw = _db.RawContents.FirstOrDefault(x => x.Slug == slug && x.Lang == lang);
                        if (raw == null)
                        {
                            raw = new Models.RawContent
                            {
                                Lang = lang,
                                Slug = slug,
                                Description = string.Empty,
                            };
                            _db.Add(raw);
                        }
                        // Saves so the new fragment row exists before a page row refers to its Id.
                        _db.SaveChanges();
                        var page = _db.PageContents.FirstOrDefault(x => x.RawContentId == raw.Id && (x.Url == url || x.Url == "*"));
                        if (page == null)
                        {
                            page = new PageContent
                            {
                                RawContentId = raw.Id,
                                Place = 0,
                                Url = url,
                                Html = string.Empty
                            };
                            _db.Add(page);
                            _db.SaveChanges();
                        }
                    }
                    trans.Commit();
                }
                catch
                {
                    trans.Rollback();
                }
            }
        }

        /// <summary>
        /// Only rows for this exact URL in the current language, with no Place filter and without
        /// merging "*" rows.
        /// </summary>
        public IQueryable<Models.RawContent> GetContents(string url)
        {
            var q = from c in _db.RawContents
                      join p in _db.PageContents.Where(x => x.Url == url) on c.Id equals p.RawContentId
                      where c.Lang == Lang
                      select new Models.RawContent
                      {
                          Id = c.Id,
                          Description = c.Description,
                          Lang = c.Lang,
                          HtmlValue = p.Html,
                          Slug = c.Slug,
                          Place = p.Place,
                          Url = p.Url
                      };
            return q;
        }


        /// <summary>
        /// Builds a separate instance that shares this one's DbContext, accessor, options and
        /// cache.
        /// </summary>
        public IManagedPageInjector New()
        {
            return new RawContentManager(_db, _httpContext, _options, _cache);
        }
    }
}
