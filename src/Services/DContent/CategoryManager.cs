/*
 * Manages categories and the ordered list of contents each one holds, using the EF context for
 * category and membership rows and raw MySQL queries through Dapper to pick contents by a
 * category's JSON filter. A category is either static, with members added and ordered by hand, or
 * filter-based, with members rebuilt from the filter by clearing them with ClearContents,
 * computing ids with ContentIdsByFilter and adding them with AddContents. The membership methods
 * keep each category's priorities as a sequence 1..n, so adding, removing and moving a content
 * also shift the other rows. Titles are stored per language and read for the request culture.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Extensions;
using IxlaVo.AspNetCore.Services.DContent.Rules;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace IxlaVo.AspNetCore.Services.DContent
{
    public class CategoryManager : ICategory
    {
        private readonly DContentDbContext _db;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly Settings _settings;
        private readonly RulesFactory _rulesFactory;
        private readonly ElementsFactory _elementsFactory;
        /// <summary>
        /// In this class it is read only for the DefaultConnection string used by the Dapper
        /// queries.
        /// </summary>
        private readonly IConfiguration _configuration;

        public CategoryManager(DContentDbContext applicationDbContext, IHttpContextAccessor httpContextAccessor, IOptions<Settings> settings, RulesFactory rulesFactory, ElementsFactory elementsFactory, IConfiguration configuration)
        {
            _db = applicationDbContext;
            _httpContextAccessor = httpContextAccessor;
            _settings = settings.Value;
            _rulesFactory = rulesFactory;
            _elementsFactory = elementsFactory;
            _configuration = configuration;
        }

        /// <summary>
        /// Requires an HTTP request with the request culture feature set, and gives the lowercase
        /// two-letter code of its culture, for example "en" for en-US.
        /// </summary>
        protected string CurrentLanguage => _httpContextAccessor.HttpContext.Features.Get<Microsoft.AspNetCore.Localization.IRequestCultureFeature>().RequestCulture.Culture.TwoLetterISOLanguageName.ToLower();

        /// <summary>
        /// Yields every named member of OrderType by parsing each name back into the enum.
        /// </summary>
        public IEnumerable<OrderType> OrderingTypes => 
            Enum.GetNames(typeof(OrderType))
            .Select(s => (OrderType)Enum.Parse(typeof(OrderType), s));

        public IEnumerable<NextComparerType> NextComparers =>
            Enum.GetNames(typeof(NextComparerType))
            .Select(s => (NextComparerType)Enum.Parse(typeof(NextComparerType), s));

        public IEnumerable<BaseRule> FilterRules => _rulesFactory.Rules;

        public Category Add(Category model)
        {
            // Rejects a new category if any existing row has the same Id or the same Slug, and
            // returns null without saving.
            var item = _db.Categories.FirstOrDefault(x => x.Id == model.Id || x.Slug == model.Slug);

            if(item != null)
            {
                return null;
            }

            // Builds the localized Titles from the single Title given, using the request language
            // and the configured language list.
            model.Titles = LocalizedValueHelper.New(model.Title, CurrentLanguage, _settings.GetLanguages());
            _db.Add(model);
            _db.SaveChanges();

            return model;
        }

        public void AddContent(long id, long contentId)
        {
            var item = _db.ContentInCategories.FirstOrDefault(x => x.ContentId == contentId && x.CategoryId == id);

            if(item == null)
            {
                // Appends at the end: with 3 rows already in the category the new row gets
                // priority 4. A pair that already exists is left as it is.
                long priority = _db.ContentInCategories.Count(x => x.CategoryId == id) + 1;
                item = new ContentInCategory
                {
                    CategoryId = id,
                    ContentId = contentId,
                    Priority = priority
                };
                _db.Add(item);
                _db.SaveChanges();
            }
        }

        public Category Copy(long id, string slug, string title)
        {
            // Memberships are loaded with the source category so they can be copied with the same
            // priorities.
            var item = _db.Categories.Include(s => s.ContentInCategories)
                .FirstOrDefault(x => x.Id == id);

            if(item == null)
            {
                return null;
            }

            // Returns null if the new slug is already used by any category.
            if (_db.Categories.FirstOrDefault(x => x.Slug == slug) != null)
            {
                return null;
            }

            using(var dbcx = _db.Database.BeginTransaction())
            {
                try
                {

                    var copy = new Category
                    {
                        Title = title,
                        Titles = LocalizedValueHelper.New(title, CurrentLanguage, _settings.GetLanguages()),
                        ContentTypeId = item.ContentTypeId,
                        Static = item.Static,
                        Slug = slug,
                        Filter = item.Filter
                    };

                    _db.Add(copy);
                    // Saving here assigns copy.Id, which the membership rows below need.
                    _db.SaveChanges();

                    foreach(var c in item.ContentInCategories)
                    {
                        var cc = new ContentInCategory
                        {
                            CategoryId = copy.Id,
                            ContentId = c.ContentId,
                            Priority = c.Priority
                        };

                        _db.Add(cc);
                        _db.SaveChanges();
                    }

                    // Reloads the saved rows so the returned copy carries its memberships.
                    copy.ContentInCategories = _db.ContentInCategories.Where(x => x.CategoryId == copy.Id).ToList();

                    dbcx.Commit();

                    return copy;
                }
                catch(Exception)
                {
                    // Any failure undoes the new category and any memberships already saved, and
                    // the caller gets null.
                    dbcx.Rollback();
                    return null;
                }
            }
        }

        public Category Get(long id)
        {
            var item = _db.Categories.FirstOrDefault(x => x.Id == id);

            if(item != null)
            {
                // Title is not stored as such; it is filled from Titles for the request language
                // on each read.
                item.Title = LocalizedValueHelper.Get(item.Titles, CurrentLanguage);
                // The content type is loaded by a separate query rather than through Include.
                item.ContentType = _db.ContentTypes.FirstOrDefault(x => x.Id == item.ContentTypeId);
            }

            return item;
        }

        public Category Get(string slug)
        {
            var item = _db.Categories.FirstOrDefault(x => x.Slug == slug);

            if(item != null)
            {
                item.Title = LocalizedValueHelper.Get(item.Titles, CurrentLanguage);
                item.ContentType = _db.ContentTypes.FirstOrDefault(x => x.Id == item.ContentTypeId);
            }

            return item;
        }

        public IQueryable<Category> GetAll()
        {
            // Returns an unexecuted query; each row is projected into a new Category whose Title
            // is read from Titles in the request language.
            return _db.Categories.Include(x => x.ContentType).Select(s => new Category
            {
                Id = s.Id,
                ContentType = s.ContentType,
                ContentTypeId = s.ContentTypeId,
                Slug = s.Slug,
                Static = s.Static,
                Titles = s.Titles,
                Title = LocalizedValueHelper.Get(s.Titles, CurrentLanguage),
                Filter = s.Filter,
                Enabled = s.Enabled
            });
        }

        public void Remove(long id)
        {
            var item = _db.Categories.FirstOrDefault(x => x.Id == id);

            if(item != null)
            {
                _db.Remove(item);
                _db.SaveChanges();
            }
        }

        public void Remove(string slug)
        {
            var item = _db.Categories.FirstOrDefault(x => x.Slug == slug);

            if (item != null)
            {
                _db.Remove(item);
                _db.SaveChanges();
            }
        }

        public void RemoveContent(long id, long contentId)
        {
            var item = _db.ContentInCategories.FirstOrDefault(x => x.ContentId == contentId && x.CategoryId == id);

            if (item != null)
            {
                using(var dbcx = _db.Database.BeginTransaction())
                {
                    try
                    {
                        long priority = item.Priority;
                        _db.Remove(item);
                        _db.SaveChanges();
                        // Closes the gap left by the removed row: removing priority 3 turns 4 and
                        // 5 into 3 and 4.
                        string sql = "UPDATE ContentInCategories SET Priority=Priority-1 WHERE CategoryId={0} AND Priority > {1};";
                        _db.Database.ExecuteSqlRaw(sql, id, priority);
                        _db.SaveChanges();
                        dbcx.Commit();
                    }
                    catch
                    {
                        dbcx.Rollback();
                        throw;
                    }
                }
            }
        }

        public void SetContentPriority(long id, long contentId, int priority)
        {
            var item = _db.ContentInCategories.FirstOrDefault(x => x.ContentId == contentId && x.CategoryId == id);

            if(item != null && priority != item.Priority)
            {
                using(var dbcx = _db.Database.BeginTransaction())
                {
                    try
                    {
                        long oldPriority = item.Priority;
                        // Shifts the rows between the old and new positions by one. Moving from 5
                        // to 2 turns 2, 3, 4 into 3, 4, 5; moving from 2 to 5 turns 3, 4, 5 into
                        // 2, 3, 4. The item then takes the new priority. Placeholders are {0}
                        // category id, {1} new priority, {2} old priority.
                        string sql = oldPriority > priority
                            ? "UPDATE ContentInCategories SET Priority=Priority+1 WHERE CategoryId={0} AND Priority >= {1} AND Priority < {2};"
                            : "UPDATE ContentInCategories SET Priority=Priority-1 WHERE CategoryId={0} AND Priority <= {1} AND Priority > {2};";
                        _db.Database.ExecuteSqlRaw(sql, id, priority, oldPriority);
                        item.Priority = priority;
                        _db.Update(item);
                        _db.SaveChanges();
                        dbcx.Commit();
                    }
                    catch
                    {
                        dbcx.Rollback();
                        throw;
                    }
                }
            }
        }

        public IQueryable<ContentInCategory> StaticContentIds(long id)
        {
            // Members of a category in priority order, whether it is static or filter-based.
            return _db.Set<ContentInCategory>().Where(x => x.CategoryId == id).OrderBy(x => x.Priority);
        }

        public IQueryable<ContentInCategory> StaticContentIds(string slug)
        {
            return _db.ContentInCategories.Include(s => s.Category).Where(x => x.Category.Slug == slug).OrderBy(x => x.Priority);
        }

        public Category Update(Category model)
        {
            var item = _db.Categories.FirstOrDefault(x => x.Id == model.Id);

            if(item == null)
            {
                return null;
            }

            // Returns null if another category already uses the requested slug.
            if (_db.Categories.FirstOrDefault(x => x.Slug == model.Slug && x.Id != item.Id) != null)
            {
                return null;
            }

            // Only the title for the request language, the slug and Enabled are taken from the
            // model; content type, Static and Filter stay as stored.
            item.Titles = LocalizedValueHelper.Set(item.Titles, model.Title, CurrentLanguage);
            item.Title = LocalizedValueHelper.Get(item.Titles, CurrentLanguage);
            item.Slug = model.Slug;

            // Membership is rebuilt only when the category stays or becomes enabled, is not static
            // and has a filter; the rebuild runs after the save so the filter query reads the
            // saved row.
            var rebuild = model.Enabled && !item.Static && item.Filter != null;

            item.Enabled = model.Enabled;

            _db.Update(item);
            _db.SaveChanges();

            if(rebuild)
            {
                ClearContents(model.Id);
                AddContents(model.Id, ContentIdsByFilter(model.Id));
            }

            return item;
        }

        public IEnumerable<long> ContentIdsByFilter(long id)
        {
            var category = _db.Categories.FirstOrDefault(x => x.Id == id);

            // A missing or static category yields an empty list, so a rebuild on it would leave no
            // members.
            if(category == null || category.Static)
            {
                return new List<long>();
            }

            // The query runs on its own MySQL connection opened from the DefaultConnection string,
            // not on the EF context's connection.
            using (IDbConnection conn = new MySqlConnection(_configuration["ConnectionStrings:DefaultConnection"]))
            {
                var converter = new RuleConverter(_rulesFactory);
                // The stored Filter JSON is read with RuleConverter so its rules become the types
                // registered in RulesFactory.
                var filter = JsonConvert.DeserializeObject<Filter>(category.Filter, converter);
                // The inner select groups enabled-schema elements of the category's content type
                // by content id, with filter fragments inserted after the id column, after WHERE
                // and after GROUP BY; ordering and limit are applied to the resulting derived
                // table.
                var sql = $@"
                SELECT ids.id FROM (
                SELECT e.ContentId id
                {filter.GroupConcatSQL()}
                FROM Elements e
                JOIN `Schemas` s ON e.SchemaId = s.Id
                JOIN `Contents` c on e.ContentId = c.Id
                WHERE s.ContentTypeId = {category.ContentTypeId} AND s.Enabled = 1 
                {filter.TagsFilterSQL()}
                GROUP BY e.ContentId
                {filter.FilterSQL(_elementsFactory)}
                ) ids
                {filter.OrderSQL2(_elementsFactory)}
                {filter.LimitSQL()}";
                return conn.Query<long>(sql);
            }
        }

        /// <summary>
        /// Same query as the overload above, but with a caller-supplied filter and content type, so
        /// it needs no stored category.
        /// </summary>
        public IEnumerable<long> ContentIdsByFilter(long contentTypeId, Filter filter)
        {
            using (IDbConnection conn = new MySqlConnection(_configuration["ConnectionStrings:DefaultConnection"]))
            {
                var sql = $@"
                SELECT ids.id FROM (
                SELECT e.ContentId id
                {filter.GroupConcatSQL()}
                FROM Elements e
                JOIN `Schemas` s ON e.SchemaId = s.Id
                JOIN `Contents` c on e.ContentId = c.Id
                WHERE s.ContentTypeId = {contentTypeId} AND s.Enabled = 1 
                {filter.TagsFilterSQL()}
                GROUP BY e.ContentId
                {filter.FilterSQL(_elementsFactory)}
                ) ids
                {filter.OrderSQL2(_elementsFactory)}
                {filter.LimitSQL()}";

                return conn.Query<long>(sql);
            }
        }

        public void ClearContents(long id)
        {
            // Deletes every membership row of the category, leaving it empty before AddContents
            // refills it from priority 1.
            var list = _db.ContentInCategories.Where(x => x.CategoryId == id);
            _db.RemoveRange(list);
            _db.SaveChanges();
        }

        public void AddContents (long id, IEnumerable<long> contentIds)
        {
            // Priorities continue after the existing rows: with none they start at 1, so ids 7, 9,
            // 4 get priorities 1, 2, 3 in the order given.
            long counter = _db.ContentInCategories.Count(x => x.CategoryId == id) + 1;

            var ls = contentIds.Select(s => new ContentInCategory
            {
                CategoryId = id,
                ContentId = s,
                Priority = counter++
            });

            // The Select is lazy and counter++ runs as AddRange enumerates it, once per id.
            _db.AddRange(ls);
            _db.SaveChanges();
        }

        public void RebuldContents(long contentTypeId)
        {
            using(var dbcx = _db.Database.BeginTransaction())
            {
                try
                {
                    // Selects the categories that have filter-based membership: enabled, not
                    // static, with a filter, and of the given content type.
                    var categories = _db.Categories.Where(x => !x.Static && x.ContentTypeId == contentTypeId && x.Filter != null && x.Enabled).ToList();

                    foreach(var category in categories)
                    {
                        // Ids are computed before the old rows are cleared, so the filter query
                        // sees the category as it was.
                        var ids = ContentIdsByFilter(category.Id);
                        ClearContents(category.Id);
                        AddContents(category.Id, ids);
                    }

                    dbcx.Commit();
                }
                catch
                {
                    // All categories are rolled back together if any step fails, and the method
                    // returns normally.
                    dbcx.Rollback();
                }
            }
        }

        public Filter GetFilter(string filterjson)
        {
            var converter = new RuleConverter(_rulesFactory);
            // Uses the same RuleConverter as ContentIdsByFilter, so a filter parsed here has the
            // same rule types.
            return JsonConvert.DeserializeObject<Filter>(filterjson, converter);
        }
    }

}
