/*
 * Builds the read-only content API over MySQL: paged categories, one category, a single content or
 * element, and content counts per category. Category and schema metadata come from the injected
 * category and content services. Contents and their elements come from one recursive CTE. It
 * starts at a category's contents in the request language and follows any element whose value
 * equals another category's slug. GetApiElement is the shared path: it runs the CTE through
 * ReadElements and turns the flat rows into a tree with GetContents. Limit lists decide which
 * nested categories the CTE descends into and which priority window of each it keeps; CreateLimits
 * builds them from comma-separated values.
 */
using IxlaVo.AspNetCore.Api.Models;
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Extensions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.AspNetCore.Localization;

namespace IxlaVo.AspNetCore.Api
{
    public class ApiContentManager : IContentApi
    {
        public readonly Services.DContent.ICategory _category;
        public readonly Services.DContent.IContent _content;
        public readonly Settings _settings;
        private readonly IConfiguration _configuration;
        private readonly IHttpContextAccessor _httpcontext;
        private readonly IMemoryCache _cache;

        public ApiContentManager(Services.DContent.ICategory category, Services.DContent.IContent content, IOptions<Settings> settings, IConfiguration configuration, IHttpContextAccessor httpContext, IMemoryCache cache)
        {
            _category = category;
            _content = content;
            _settings = settings.Value;
            _configuration = configuration;
            _httpcontext = httpContext;
            _cache = cache;
        }

        private string Lang => _httpcontext.HttpContext.Features.Get<IRequestCultureFeature>().RequestCulture.Culture.TwoLetterISOLanguageName.ToLower();

        public IList<Category> AllCategories(bool includeSchema, int offset = 0, int count = 10)
        {
            // Paging happens in memory over every category the service returns. Contents are not
            // loaded (showcontent is false), so offset and count page the categories only and each
            // result has Contents null. includeSchema adds the content type and its schemas.
            var result = _category.GetAll().ToList().Skip(offset).Take(count);
            var list = new List<Category>();
            foreach (var r in result)
                list.Add(GetApiElement(r, false, includeSchema, offset, count, null));
            return list;
        }

        /// <summary>
        /// Returns null for an unknown slug. offset and count window the category's top-level
        /// contents; limits choose which nested categories are expanded and how far.
        /// </summary>
        public Models.Category Category(string slug, bool includeSchema = false, int offset = 0, int count = 10, IEnumerable<Limit> limits = null)
        {
            var category = _category.Get(slug);
            if (category == null) return null;
            return GetApiElement(category, true, includeSchema, offset, count, limits);
        }

        public Content Content(string categorySlug, string slug, IEnumerable<Limit> limits = null)
        {
            var category = _category.Get(categorySlug);
            if (category == null) return null;

            if (limits == null)
                limits = new List<Limit>();

            // First pass: loads every top-level content (count 100000) with no limits, so the CTE
            // stops at level 1. It only finds the content and its category-type elements.
            var content = GetApiElement(category, true, false, 0, 100000, null).Contents.Where(x => x.Slug == slug).FirstOrDefault();
            if (content == null) return null;

            // Caller limits name element slugs. Each is rewritten to the category slug stored in
            // that element's value, because the CTE filters nested rows by category slug. Example:
            // a limit for element "gallery" with offset 0 and count 5, whose value is "photos",
            // becomes a limit on "photos" keeping priorities 1 to 5. Limits that match no category
            // element are dropped.
            var sl = limits.Join(content.Elements.Where(x => x.Type == "category"), l => l.Category, a => a.Slug, (l, a) => new Limit { Category = a.Value, Count = l.Count, Offset = l.Offset });

            // Second pass with the rewritten limits, so nested categories get expanded; the whole
            // category is reloaded and the content is picked out again by slug.
            var res = GetApiElement(category, true, false, 0, 100000, sl);
            if (res == null) return null;
            return res.Contents.Where(x => x.Slug == slug).FirstOrDefault();
        }

        public Element Element(string categorySlug, string contentSlug, string slug, IEnumerable<Limit> limits = null)
        {
            var category = _category.Get(categorySlug);
            if (category == null) return null;
            // Unlike Content, limits go straight to the CTE here, so they must name category
            // slugs, not element slugs.
            var result = GetApiElement(category, true, false, 0, 100000, limits);
            if (result == null) return null;
            var content = result.Contents.Where(x => x.Slug == contentSlug).FirstOrDefault();
            if (content == null) return null;
            return content.Elements.Where(x => x.Slug == slug).FirstOrDefault();
        }

        public IEnumerable<KeyValuePair<string, long>> Totals(IEnumerable<string> categories)
        {
            // A null list yields an empty result without a query.
            if (categories == null)
                return new List<KeyValuePair<string, long>>();

            // Counts ContentInCategories links per category, disabled contents included. Because
            // of the inner join, a category with no links is absent rather than reported as 0.
            // Dapper expands @categories into an IN list.
            var sql = @"
                SELECT c.Slug AS `Key`, COUNT(i.Id) AS `Value` FROM Categories c
                JOIN ContentInCategories i ON c.Id = i.CategoryId
                GROUP BY c.Slug
                HAVING(c.Slug IN @categories)";

            using IDbConnection conn = new MySqlConnection(_configuration.GetConnectionString("DefaultConnection") ?? "");
            // The pairs are filled from the Key and Value column aliases.
            var entries = conn.Query<KeyValuePair<string, long>>(sql, new { categories });
            return entries;
        }

        #region CTE
        /// <summary>
        /// Builds the recursive CTE text and adds its parameters to the given DynamicParameters,
        /// which the caller must send with this SQL. offset and count are written into the
        /// top-level LIMIT as numbers, not bound. Level 1 rows get hid "/" plus the element Id and
        /// prio 1; each deeper row appends "/" and its priority. Example: element 42 links a
        /// category holding a content at priority 3, so that content's rows get "/42/3", returned
        /// as "/42/3/".
        /// </summary>
        private string CteSql(string lang, string category, DynamicParameters parameters, string content = "", int offset = 0, int count = 10, IEnumerable<Limit> limits = null)
        {
            parameters.Add("category", category);
            parameters.Add("content", content);
            parameters.Add("lang", Lang);
            var sql = @"
                WITH RECURSIVE contx (lvl, hid, pcid, cid, ctype, cslug, cdescription, ctags, val, slug, type, prio, catid) AS
                (
		                SELECT 1 AS lvl, CONCAT('/', ee.Id) as hid, cc.cid as pcid, cc.cid as cid, cc.ctype as ctype, cc.cslug as cslug, cc.cdescription as cdescription, cc.ctags as ctags, ee.`Value` AS val, ss.Slug AS slug, ss.Element AS type, cc.prio as prio, cc.catid as catid 
		                FROM 
		                (
				                SELECT c.Id AS cid, t.Slug AS ctype, c.Slug as cslug, c.Description as cdescription, c.Tags AS ctags, 1 as prio, g.Id as catid
				                FROM Categories g
				                JOIN ContentInCategories ct ON g.Id = ct.CategoryId
				                JOIN Contents c ON ct.ContentId = c.Id
				                JOIN ContentTypes t ON g.ContentTypeId = t.Id 
				                WHERE c.Enabled = True AND g.Slug = @category";
            // A content slug narrows the top-level contents to one.
            if (!string.IsNullOrEmpty(content))
                sql += " AND c.Slug = @content";
            // GROUP BY cid before LIMIT makes the window count each content once. Only elements in
            // the request language with a non-empty value are kept. The recursive member treats
            // any element value equal to a category slug as a link and pulls that category's
            // contents one level deeper, with pcid set to the referencing content.
            sql += $@"
				                GROUP BY cid
				                ORDER BY ct.Priority
				                LIMIT {offset}, {count}
		                ) cc
		                JOIN Elements ee ON cc.cid = ee.ContentId
		                JOIN `Schemas` ss ON ee.SchemaId = ss.Id
		                WHERE ee.Lang = @lang AND ee.`Value` <> '' 

		                UNION ALL
			
		                SELECT rc.lvl, rc.hid, rc.pcid, rc.cid, rc.ctype, rc.cslug, rc.cdescription, rc.ctags, ee.`Value` AS val, ss.Slug AS slug, ss.Element AS type, rc.prio, rc.catid as catid
		                FROM
		                (
				                SELECT cc.Id AS rcid, lvl+1 AS lvl, CONCAT(contx.hid, '/', gct.Priority) as hid, contx.cid as pcid, cc.Id AS cid, t.Slug as ctype, cc.Slug as cslug, cc.Description as cdescription, cc.Tags as ctags, gct.Priority as prio, g.Id as catid
				                FROM Categories g
				                JOIN ContentInCategories gct ON g.Id = gct.CategoryId
				                JOIN Contents cc ON gct.ContentId = cc.Id
				                JOIN ContentTypes t ON g.ContentTypeId = t.Id
				                JOIN contx ON g.Slug = contx.val";
            // With no limits, the recursive member matches nothing (WHERE 1 = 0), so only
            // top-level contents return. Nested categories are expanded only when a limit names
            // them.
            if (limits != null && limits.Count() > 0)
            {
                // One parameter per limit, @limit0, @limit1 and so on, serves both the IN list and
                // that limit's priority window.
                sql += @" WHERE g.Slug IN (" + limits.Select((s, i) => "@limit" + i).ToCommaSeparated() + ") AND (";
                for (int i = 0; i < limits.Count(); i++)
                {
                    long o = limits.ElementAt(i).Offset;
                    // The window is over Priority values (from 1), not row positions. Offset 0
                    // with count 10 keeps priorities 1 through 10.
                    var l = o + limits.ElementAt(i).Count;
                    parameters.Add("limit" + i, limits.ElementAt(i).Category);
                    // The slug is bound as a parameter; the window bounds o and l are written into
                    // the SQL as numbers.
                    sql += $"(g.Slug = @limit{i} AND gct.Priority > {o} AND gct.Priority <= {l})";
                    if (i < limits.Count() - 1)
                        sql += " OR ";
                }
                sql += ") ";
                // Nested contents are narrowed by the content slug too when one is given.
                if (!string.IsNullOrEmpty(content))
                    sql += "AND cc.Slug = @content ";
            }
            else
                sql += " WHERE 1 = 0 ";
            // Final rows are ordered by level, then priority, and each hid gets a trailing "/".
            sql += @"
				                ORDER BY gct.Priority
		                ) rc
		                JOIN Elements ee ON rc.rcid = ee.ContentId
		                JOIN `Schemas` ss ON ee.SchemaId = ss.Id		
		                WHERE ee.Lang = @lang AND ee.`Value` <> ''
                )
                SELECT contx.lvl, CONCAT(contx.hid, '/') as hid, contx.pcid, contx.cid, contx.ctype, contx.cslug, contx.cdescription, contx.ctags, contx.val, contx.slug, contx.type, contx.prio, contx.catid FROM contx
                ORDER BY lvl, prio";
            return sql;
        }

        /// <summary>
        /// Runs the CTE for one category; an empty slug gives an empty list without opening a
        /// connection. content is passed as null, so every content in the window is read.
        /// </summary>
        private IList<CTEResult> ReadElements(string lang, string category, int offset, int count, IEnumerable<Limit> limits)
        {
            if (string.IsNullOrEmpty(category))
                return new List<CTEResult>();

            using IDbConnection conn = new MySqlConnection(_configuration.GetConnectionString("DefaultConnection") + ";Allow User Variables=true");
            var parameters = new DynamicParameters();
            var entries = conn.Query<CTEResult>(CteSql(lang, category, parameters, null, offset, count, limits), parameters);
            // Rows are materialized before the connection is disposed at the end of the method.
            return entries.ToList();
        }


        /// <summary>
        /// Turns flat CTE rows into a tree. Rows at the given level form one Content per distinct
        /// slug, tags, type and description, so contents sharing all of these merge. Elements are
        /// ordered by Hid.OrderValue. An element of type "category" gets, recursively at level + 1,
        /// the contents built from deeper rows whose Hid descends from its Hid; other elements get
        /// Contents null.
        /// </summary>
        private IList<Content> GetContents(IList<CTEResult> list, int level)
        {
            return list.Where(x => x.lvl == level).GroupBy(x => new { x.lvl, x.cslug, x.ctags, x.ctype, x.cdescription }).Select(s => new Content
            {
                Description = s.Key.cdescription,
                Slug = s.Key.cslug,
                Tags = s.Key.ctags,
                Type = s.Key.ctype,
                Elements = s.OrderBy(x => x.Hid.OrderValue).Select(k => new Element { Type = k.type, Slug = k.slug, Value = k.val, Contents = k.type == "category" ? GetContents(list.Where(x => x.lvl > level && x.Hid.IsDescendantOf(k.Hid)).ToList(), level + 1) : null }).ToList(),
            }).ToList();
        }


        /// <summary>
        /// Maps a service category to the API model; null in gives null out. showtype adds the
        /// content type with schemas sorted by Priority. showcontent runs the CTE with offset,
        /// count and limits and builds contents from level 1. With a flag off, that part is null.
        /// </summary>
        private Category GetApiElement(Services.DContent.Category category, bool showcontent, bool showtype, int offset, int count, IEnumerable<Limit> limits)
        {
            if (limits == null)
                limits = new List<Limit>();

            if (category == null) return null;
            var c = new Category
            {
                Slug = category.Slug,
                Title = category.Title,
                ContentType = showtype ? new ContentType
                {
                    Slug = category.ContentType.Slug,
                    Name = category.ContentType.Name,
                    Description = category.ContentType.Description,
                    Schemas = _content.GetSchemas(category.ContentTypeId).OrderBy(x => x.Priority).Select(s => new Schema { Name = s.Name, Slug = s.Slug, Type = s.Element }).ToList()
                } : null,
                Contents = showcontent ? GetContents(ReadElements(Lang, category.Slug, offset, count, limits), 1) : null
            };
            return c;
        }
        #endregion

        /// <summary>
        /// Builds one Limit per comma-separated category slug, spaces kept as split; empty includes
        /// give an empty list. offsets and counts apply only when they have exactly as many entries
        /// as includes. Otherwise, or where an entry does not parse as an int, offset is 0 and
        /// count is 10. Example: includes "a,b", offsets "5", counts "3,x" give a at offset 0 with
        /// count 3, and b at offset 0 with count 10.
        /// </summary>
        public IEnumerable<Limit> CreateLimits(string includes, string offsets = "", string counts = "")
        {
            var list = new List<Limit>();
            if (string.IsNullOrEmpty(includes))
                return list;

            var includearr = includes.Split(',');
            // Without offsets, a same-length array of nulls is used; int.TryParse fails on null,
            // which gives the defaults.
            var offsetarr = (string.IsNullOrEmpty(offsets) ? new string[includearr.Count()] : offsets.Split(','));
            var countarr = (string.IsNullOrEmpty(counts) ? new string[includearr.Count()] : counts.Split(','));
            for (int i = 0; i < includearr.Count(); i++)
            {
                var l = new Limit { Category = includearr[i] };
                if (offsetarr.Length == includearr.Length && int.TryParse(offsetarr[i], out var o))
                    l.Offset = o;
                else
                    l.Offset = 0;
                if (countarr.Length == includearr.Length && int.TryParse(countarr[i], out var c))
                    l.Count = c;
                else
                    l.Count = 10;
                list.Add(l);
            }
            return list;
        }
    }
}
