/*
 * Stores content types, their field schemas, content items and per-language element values in a
 * MySQL database, through an Entity Framework context and, for some writes, through Dapper on
 * separate connections. A content type owns schemas, and a content item belongs to one type and
 * holds elements keyed by schema, content and language. Reads and single-entity edits mostly use
 * the context, while element writes and the generic Save methods open their own connection from
 * the DefaultConnection string and run raw SQL outside the context's change tracker. The request's
 * two-letter culture, read through the HTTP context, picks which language's elements are read,
 * written and deleted. Build creates types and schemas from attributed classes in the entry
 * assembly, and Save turns instances of those classes into content rows and elements.
 */
using Dapper;
using IxlaVo.AspNetCore.Attributes;
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Extensions;
using IxlaVo.AspNetCore.Services.DContent.Elements;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace IxlaVo.AspNetCore.Services.DContent
{
    /// <summary>
    /// Content store service: CRUD and copying for content types, schemas, contents and elements,
    /// plus attribute-driven seeding and saving of typed objects.
    /// </summary>
    public class ContentManager : IContent
    {
        private readonly DContentDbContext _db;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly Settings _settings;
        private readonly ICategory _category;
        private readonly ElementsFactory _elementsFactory;
        private readonly IConfiguration _configuration;
        private readonly IMemoryCache _cache;
        public ContentManager(DContentDbContext applicationDbContext, IHttpContextAccessor httpContextAccessor, IOptions<Settings> settings,
                              ICategory category, ElementsFactory elementsFactory, IConfiguration configuration, IMemoryCache cache)
        {
            _db = applicationDbContext;
            _httpContextAccessor = httpContextAccessor;
            // The options value is read once, so the instance keeps the settings as they were when
            // it was built.
            _settings = settings.Value;            
            _category = category;
            _elementsFactory = elementsFactory;
            _configuration = configuration;
            _cache = cache;
        }

        /// <summary>
        /// Takes the culture that request localization chose and lowercases its two-letter ISO
        /// name, e.g. a request culture of en-US gives "en". HttpContext and the
        /// IRequestCultureFeature are used without null checks, so every member that reads this
        /// needs an active request where that feature is set.
        /// </summary>
        protected string CurrentLanguage => _httpContextAccessor.HttpContext.Features.Get<Microsoft.AspNetCore.Localization.IRequestCultureFeature>().RequestCulture.Culture.TwoLetterISOLanguageName.ToLower();

        /// <summary>
        /// Returns a query that has not run yet, with schemas eagerly loaded, so callers can add
        /// filters or paging before it runs.
        /// </summary>
        public IQueryable<ContentType> GetContentTypes()
        {
            return _db.ContentTypes.Include(s => s.Schemas);
        }

        /// <summary>
        /// Returns null when no type has this id.
        /// </summary>
        public ContentType GetContentType(long id)
        {
            return _db.ContentTypes.Include(s => s.Schemas).FirstOrDefault(x => x.Id == id);
        }

        /// <summary>
        /// Slug match is left to the database's comparison rules; null when nothing matches.
        /// </summary>
        public ContentType GetContentType(string slug)
        {
            return _db.ContentTypes.Include(s => s.Schemas).FirstOrDefault(x => x.Slug == slug);
        }

        /// <summary>
        /// Rejects a duplicate slug by returning null without saving. On success SaveChanges fills
        /// model.Id and the same instance is returned.
        /// </summary>
        public ContentType AddContentType(ContentType model)
        {
            if (_db.ContentTypes.FirstOrDefault(x => x.Slug == model.Slug) != null)
                return null;

            _db.Add(model);
            _db.SaveChanges();
            return model;
        }

        /// <summary>
        /// Copies only Slug, Description, Name and Enabled onto the stored entity; schemas are
        /// untouched. Returns null when the id is not found. No slug uniqueness check is made here.
        /// </summary>
        public ContentType UpdateContentType(ContentType model)
        {
            var entity = _db.ContentTypes.FirstOrDefault(x => x.Id == model.Id);
            if (entity != null)
            {
                entity.Slug = model.Slug;
                entity.Description = model.Description;
                entity.Name = model.Name;
                entity.Enabled = model.Enabled;
                _db.Update(entity);
                _db.SaveChanges();
            }
            return entity;
        }

        /// <summary>
        /// Deletes the type only when it has no schemas; otherwise, or when the id is unknown, it
        /// returns without any signal, so callers cannot tell whether the row was removed.
        /// </summary>
        public void RemoveContentType(long id)
        {
            var item = _db.ContentTypes.FirstOrDefault(x => x.Id == id);
            if (item != null)
            {
                var countSchemas = _db.Schemas.Count(x => x.ContentTypeId == item.Id);
                if (countSchemas == 0)
                {
                    _db.Remove(item);
                    _db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Creates a new type under newslug with the source's name, description and enabled flag,
        /// then copies every schema definition onto it. Contents and element values are not copied.
        /// Both saves run in one transaction, so any exception rolls back both and the method
        /// returns null; an unknown id also yields null.
        /// </summary>
        public ContentType CloneContentType(long id, string newslug)
        {
            var item = _db.ContentTypes.Include(s => s.Schemas).FirstOrDefault(x => x.Id == id);
            if (item == null)
                return null;

            using (var transaction = _db.Database.BeginTransaction())
            {
                try
                {
                    var ct = new ContentType
                    {
                        Slug = newslug,
                        Description = item.Description,
                        Enabled = item.Enabled,
                        Name = item.Name
                    };
                    _db.Add(ct);
                    // This first save assigns ct.Id, which every copied schema needs as its
                    // ContentTypeId, so it must run before the loop.
                    _db.SaveChanges();

                    foreach (var schema in item.Schemas)
                    {
                        var entity = new Schema
                        {
                            ContentTypeId = ct.Id,
                            Element = schema.Element,
                            Enabled = schema.Enabled,
                            Priority = schema.Priority,
                            Slug = schema.Slug,
                            Name = schema.Name,
                            ElementArgs = schema.ElementArgs
                        };
                        _db.Add(entity);
                    }
                    // All copied schemas are inserted together in this second save, still inside
                    // the transaction.
                    _db.SaveChanges();

                    transaction.Commit();

                    return ct;
                }
                catch
                {
                    transaction.Rollback();
                    return null;
                }
            }
        }

        /// <summary>
        /// Like CloneContentType but takes new name, description and enabled values and refuses,
        /// with null, a slug already used by another type before the transaction starts. Returns
        /// null on an unknown source id or on any exception, after rolling back.
        /// </summary>
        public ContentType Copy(long id, string slug, string title, string description, bool enabled)
        {
            var item = _db.ContentTypes.Include(s => s.Schemas).FirstOrDefault(x => x.Id == id);
            if (item == null)
                return null;

            if (_db.ContentTypes.FirstOrDefault(x => x.Slug == slug) != null)
                return null;

            using (var transaction = _db.Database.BeginTransaction())
            {
                try
                {
                    var ct = new ContentType
                    {
                        Name = title,
                        Enabled = enabled,
                        Description = description,
                        Slug = slug,
                    };
                    _db.Add(ct);
                    _db.SaveChanges();

                    foreach (var schema in item.Schemas)
                    {
                        var copySchema = new Schema
                        {
                            Slug = schema.Slug,
                            ContentTypeId = ct.Id,
                            Name = schema.Name,
                            Element = schema.Element,
                            ElementArgs = schema.ElementArgs,
                            Enabled = schema.Enabled,
                            Priority = schema.Priority,
                        };
                        _db.Add(copySchema);
                    }
                    _db.SaveChanges();

                    // Reloads the saved schemas so the returned type carries them with their new
                    // database ids.
                    ct.Schemas = _db.Schemas.Where(x => x.ContentTypeId == ct.Id).ToList();

                    transaction.Commit();

                    return ct;
                }
                catch
                {
                    transaction.Rollback();
                    return null;
                }
            }
        }

        /// <summary>
        /// Query with each schema's owning type loaded; not run until enumerated.
        /// </summary>
        public IQueryable<Schema> GetSchemas(long contentTypeId)
        {
            return _db.Schemas.Include(s => s.ContentType).Where(x => x.ContentTypeId == contentTypeId);
        }

        /// <summary>
        /// Filters through the ContentType navigation, so this becomes a join on the type's slug.
        /// </summary>
        public IQueryable<Schema> GetSchemas(string contentTypeSlug)
        {
            return _db.Schemas.Include(s => s.ContentType).Where(x => x.ContentType.Slug == contentTypeSlug);
        }

        public Schema GetSchema(long id)
        {
            return _db.Schemas.Include(s => s.ContentType).FirstOrDefault(x => x.Id == id);
        }

        /// <summary>
        /// Returns null when the target type does not exist. Fields are copied into a fresh entity,
        /// so any Id or navigation set on model is not used for the insert.
        /// </summary>
        public Schema AddSchema(Schema model)
        {
            if (GetContentType(model.ContentTypeId) == null)
                return null;

            var item = new Schema
            {
                ContentTypeId = model.ContentTypeId,
                Name = model.Name,
                Enabled = model.Enabled,
                Priority = model.Priority,
                Slug = model.Slug,
                Element = model.Element,
                ElementArgs = model.ElementArgs
            };
            _db.Schemas.Add(item);
            _db.SaveChanges();

            return item;
        }

        /// <summary>
        /// Updates name, slug, priority, enabled flag and element args; Element and ContentTypeId
        /// stay as stored. Returns null for an unknown id.
        /// </summary>
        public Schema UpdateSchema(Schema model)
        {
            var item = GetSchema(model.Id);
            if (item == null)
                return null;

            item.Name = model.Name;
            item.Slug = model.Slug;
            item.Priority = model.Priority;
            item.Enabled = model.Enabled;
            item.ElementArgs = model.ElementArgs;
            _db.Update(item);
            _db.SaveChanges();

            return item;
        }

        /// <summary>
        /// Adds a copy of the schema definition to another type, without element values. Returns
        /// false when either the schema or the target type is missing, true after the save.
        /// </summary>
        public bool CopySchema(long id, long toContentTypeId)
        {
            var item = GetSchema(id);
            if (item != null)
            {
                var typeTo = _db.ContentTypes.FirstOrDefault(x => x.Id == toContentTypeId);
                if (typeTo != null)
                {
                    var newItem = new Schema
                    {
                        ContentTypeId = typeTo.Id,
                        Name = item.Name,
                        Element = item.Element,
                        ElementArgs = item.ElementArgs,
                        Enabled = item.Enabled,
                        Priority = item.Priority,
                        Slug = item.Slug,
                    };
                    _db.Add(newItem);
                    _db.SaveChanges();

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unknown ids are ignored.
        /// </summary>
        public void RemoveSchema(long id)
        {
            var item = GetSchema(id);
            if (item != null)
            {
                _db.Remove(item);
                _db.SaveChanges();
            }
        }

        /// <summary>
        /// Copies every non-empty value of one schema from the request language to targetLanguage,
        /// but only where the target element is missing or empty, so filled target values are kept.
        /// Returns the number written, e.g. three source values in "en" against a "de" side with
        /// one missing, one empty and one filled give 2.
        /// </summary>
        public int CopyNotEmptyValues(long schemaId, string targetLanguage)
        {
            int result = 0;
            // ToList loads all source rows before the loop issues its own queries per row.
            foreach (var source in _db.Elements.Include(s => s.Schema).Where(x => x.Lang == CurrentLanguage && 
                                                                                  !string.IsNullOrEmpty(x.Value) && x.SchemaId == schemaId).ToList())
            {
                var target = _db.Elements.Include(s => s.Content).FirstOrDefault(x => x.SchemaId == schemaId && x.Lang == targetLanguage && x.ContentId == source.ContentId);
                Element copied = null;
                // A missing target needs the owning content loaded first; if that content no
                // longer exists the value is skipped.
                if (target == null)
                {
                    var sourceContent = _db.Contents.FirstOrDefault(x => x.Id == source.ContentId);
                    if (sourceContent != null)
                        copied = AddOrUpdateElementByLanguage(sourceContent, source.Schema, source.Value, targetLanguage);
                } else if (string.IsNullOrEmpty(target.Value))
                {
                    copied = AddOrUpdateElementByLanguage(target.Content, source.Schema, source.Value, targetLanguage);
                }

                // copied is null only when no write was attempted, since the helper returns the
                // element it wrote.
                result += (copied == null) ? 0 : 1;
            }
            return result;
        }

        /// <summary>
        /// Contents with their type and its schemas, but no elements; query not yet run.
        /// </summary>
        public IQueryable<Content> GetContents()
        {
            return _db.Set<Content>()
               .Include(s => s.ContentType)
               .ThenInclude(x => x.Schemas);
        }

        /// <summary>
        /// Joins elements to their schemas, keeps enabled schemas and the request language, and
        /// orders by schema priority. The projection builds new Element objects whose Priority
        /// comes from the schema, not the element row, and which the context does not track.
        /// </summary>
        private IQueryable<Element> GetElements(long contentid)
        {
            return _db.Elements.Join(_db.Schemas, e => e.SchemaId, s => s.Id, (e, s) => new { e, s })
                               .Where(x => x.e.ContentId == contentid && x.s.Enabled && x.e.Lang == CurrentLanguage)
                               .OrderBy(x => x.s.Priority)
                               .Select(x => new Element
                               {
                                   Id = x.e.Id,
                                   ContentId = x.e.ContentId,
                                   SchemaId = x.s.Id,
                                   Value = x.e.Value,
                                   Priority = x.s.Priority,
                                   Lang = x.e.Lang,
                                   Schema = x.s
                               });
        }

        /// <summary>
        /// The content is read untracked, so edits to the returned object are not written by a
        /// later SaveChanges. Its Elements list holds only current-language values of enabled
        /// schemas, ordered as in GetElements. Null for an unknown id.
        /// </summary>
        public Content GetContent(long id)
        {
            var content = _db.Contents.AsNoTracking().Include(s => s.ContentType).FirstOrDefault(x => x.Id == id);
            if (content == null) return null;
            content.Elements = GetElements(content.Id).ToList();

            return content;
        }
        
        /// <summary>
        /// Slugs must be unique within a content type, so the same slug may exist under different
        /// types. After saving, the category service rebuilds its data for that type; a duplicate
        /// returns null without saving.
        /// </summary>
        public Content AddContent(Content model)
        {
            if (_db.Contents.FirstOrDefault(x => x.Slug == model.Slug && x.ContentTypeId == model.ContentTypeId) == null)
            {
                _db.Add(model);
                _db.SaveChanges();
                _category.RebuldContents(model.ContentTypeId);
                return model;
            }
            return null;
        }
                
        /// <summary>
        /// The duplicate check skips the item itself, so keeping the same slug passes.
        /// ContentTypeId is not among the copied fields, so an item cannot move to another type
        /// here. Returns null for an unknown id or a clashing slug.
        /// </summary>
        public Content UpdateContent(Content model)
        {
            var item = _db.Contents.Include(s => s.ContentType).FirstOrDefault(x => x.Id == model.Id);
            if (item == null)
                return null;

            var exist = _db.Contents.FirstOrDefault(x => x.ContentTypeId == model.ContentTypeId && x.Slug == model.Slug && x.Id != model.Id);
            if (exist != null)
                return null;

            item.Tags = model.Tags;
            item.Seo = model.Seo;
            item.Enabled = model.Enabled;
            item.Description = model.Description;
            item.Slug = model.Slug;
            _db.Update(item);
            _db.SaveChanges();

            _category.RebuldContents(model.ContentTypeId);

            return item;
        }

        /// <summary>
        /// Unlike add and update, no category rebuild is triggered here.
        /// </summary>
        public void RemoveContent(long id)
        {
            var item = _db.Contents.FirstOrDefault(x => x.Id == id);
            if (item != null)
            {
                _db.Remove(item);
                _db.SaveChanges();
            }
        }

        /// <summary>
        /// Distinct Tags strings come from the database, then are split on commas in memory,
        /// flattened and de-duplicated, e.g. "a,b" and "b,c" give a, b, c. Parts are not trimmed,
        /// so "a, b" yields "a" and " b".
        /// </summary>
        public IEnumerable<string> GetAllTags()
        {
            var tags = _db.Contents.Select(s => s.Tags).Distinct();
            var result = tags.AsEnumerable().Where(s => !string.IsNullOrEmpty(s))
                     .Select(s => s.Split(","))
                     .SelectMany(allTag => allTag, (allTag, item) => item.ToString()).Distinct();
            return result;
        }

        /// <summary>
        /// Left-joins every known tag against selectedValue and makes one SelectListItem per tag
        /// with text and value equal to the tag, selected when it appears in selectedValue. A tag
        /// listed twice in selectedValue produces two items, and a null selectedValue makes
        /// GroupJoin throw ArgumentNullException.
        /// </summary>
        public IEnumerable<SelectListItem> GetSelectListTags(IEnumerable<string> selectedValue)
        {
            var alltags = GetAllTags().ToList();

            List<SelectListItem> lst = new List<SelectListItem>();
            if (alltags != null)
            {
                lst = alltags.GroupJoin(
                                    selectedValue, t => t, s => s, (t, grp) => new { t, grp })
                                    .SelectMany(a => a.grp.DefaultIfEmpty(), (a, g) => new SelectListItem(a.t, a.t, g != null)
                         ).ToList();
            }
            return lst;
        }

        /// <summary>
        /// MySQL full-text search in boolean mode over element values, and over content description
        /// and tags, limited to one content type. It is combined with an exact slug match. MATCH
        /// against these columns needs matching FULLTEXT indexes in the database. The returned
        /// query is not yet run.
        /// </summary>
        public IQueryable<Content> Search(string text, long contentTypeId)
        {
            string sText = @"
                SELECT c.* FROM Contents AS c
                JOIN Elements e on c.Id = e.ContentId
                JOIN ContentTypes AS t on c.ContentTypeId = t.Id
                WHERE c.ContentTypeId = {0} AND MATCH(e.Value) AGAINST({1} IN BOOLEAN MODE)
                UNION
                SELECT c.* FROM Contents AS c
                JOIN ContentTypes AS t on c.ContentTypeId = t.Id
                WHERE c.ContentTypeId = {0} AND MATCH(c.Description, c.Tags) AGAINST({1} IN BOOLEAN MODE)";
            // FromSqlRaw turns {0} and {1} into bound parameters, so the type id and the prepared
            // search text are not spliced into the SQL text.
            var qContent = _db.Contents.FromSqlRaw(sText, contentTypeId, text.AsFullTextSearchParameter());

            // Exact slug match as a second source, so searching for a slug finds that item even
            // without a text hit.
            var qTags = _db.Contents.Where(x => x.ContentTypeId == contentTypeId && x.Slug == text);
            // Union drops duplicates, so an item found by both text and slug appears once.
            return qContent.Union(qTags);
        }

        /// <summary>
        /// Builds ordered listing entries from category links: every content and every
        /// current-language element of an enabled schema are loaded into memory, elements are
        /// grouped per content, and contents are inner-joined to the links. Disabled contents and
        /// unlinked contents are dropped; a content linked twice appears twice. Results are ordered
        /// by link Priority, which is also stored in Index. Element Priority here is the element
        /// row's own value. The final AsQueryable wraps an in-memory list, so later operators run
        /// in memory.
        /// </summary>
        public IQueryable<Content> GetContents(IQueryable<ContentInCategory> contentInCategories)
        {
            var elems = _db.Elements.Join(_db.Schemas, e => e.SchemaId, s => s.Id, (e, s) => new { e, s })
                               .Where(x => x.s.Enabled && x.e.Lang == CurrentLanguage)
                               .OrderBy(x => x.s.Priority)
                               .Select(x => new Element
                               {
                                   Id = x.e.Id,
                                   SchemaId = x.e.SchemaId,
                                   ContentId = x.e.ContentId,
                                   Value = x.e.Value,
                                   Lang = x.e.Lang,
                                   Priority = x.e.Priority,
                                   Schema = x.s
                               });

            // ToList on both sides runs the queries here and does the join in memory, which is
            // what lets the caller's contentInCategories be any in-memory sequence. ContentType is
            // not included in this load, so it is only set when the context already tracks that
            // type.
            return _db.Contents.ToList().GroupJoin(
                          elems.ToList(),
                          c => c.Id,
                          e => e.ContentId,
                          (c, grp) => new
                          {
                              c,
                              grp
                          }).Join(
                          contentInCategories,
                          a => a.c.Id,
                          cc => cc.ContentId,
                          (a, cc) => new
                          {
                              a,
                              cc
                          })
                          .Where(a => a.a.c.Enabled)
                          .OrderBy(a => a.cc.Priority)
                          .Select(a => new Content
                          {
                              Id = a.a.c.Id,
                              ContentTypeId = a.a.c.ContentTypeId,
                              Description = a.a.c.Description,
                              Enabled = a.a.c.Enabled,
                              Seo = a.a.c.Seo,
                              Slug = a.a.c.Slug,
                              Tags = a.a.c.Tags,
                              Elements = a.a.grp.ToList(),
                              Index = a.cc.Priority,
                              ContentType = a.a.c.ContentType
                          })
                          .AsQueryable();
        }

        /// <summary>
        /// Copies a content item under a new slug, description and enabled flag, keeping type, tags
        /// and SEO, together with its elements in every language. No slug check is made. Each
        /// element is saved one at a time inside the transaction, and any exception rolls all of it
        /// back and returns null, as does an unknown id. No category rebuild is triggered.
        /// </summary>
        public Content Copy(long id, string slug, string description, bool enabled)
        {
            var item = _db.Contents.FirstOrDefault(x => x.Id == id);

            if (item != null)
            {
                // Loads elements of all languages, not just the request language, so the copy
                // carries every translation.
                item.Elements = _db.Elements.Where(x => x.ContentId == item.Id).ToList();
                using (var transaction = _db.Database.BeginTransaction())
                {
                    try
                    {
                        var entity = new Content
                        {
                            ContentTypeId = item.ContentTypeId,
                            Description = description,
                            Slug = slug,
                            Enabled = enabled,
                            Tags = item.Tags,
                            Seo = item.Seo
                        };
                        _db.Add(entity);
                        _db.SaveChanges();

                        foreach (var el in item.Elements)
                        {
                            var entityElement = new Element
                            {
                                Lang = el.Lang,
                                ContentId = entity.Id,
                                Value = el.Value,
                                SchemaId = el.SchemaId,
                                Priority = el.Priority
                            };
                            _db.Add(entityElement);
                            _db.SaveChanges();
                        }

                        transaction.Commit();
                        return entity;
                    }
                    catch (System.Exception)
                    {
                        transaction.Rollback();
                        return null;
                    }
                }
            }
            return null;

        }

        /// <summary>
        /// Runs a filtered, ordered and limited id query built from Filter's SQL fragments, then
        /// loads those contents in that order through the category-link overload. Returns null for
        /// an unknown type slug. Only enabled schemas of the type are read; the type id is written
        /// directly into the SQL text.
        /// </summary>
        public IEnumerable<Content> GetContents(string contentTypeSlug, Filter filter)
        {
            var contenttype = _db.ContentTypes.FirstOrDefault(x => x.Slug == contentTypeSlug);
            if (contenttype == null) return null;

            using (IDbConnection db = new MySql.Data.MySqlClient.MySqlConnection(_configuration["ConnectionStrings:DefaultConnection"]))
            {
                var sql = $@"
                SELECT ids.id FROM (
                SELECT e.ContentId id
                {filter.GroupConcatSQL()}
                FROM Elements e
                JOIN `Schemas` s ON e.SchemaId = s.Id
                JOIN `Contents` c on e.ContentId = c.Id
                WHERE s.ContentTypeId = {contenttype.Id} AND s.Enabled = 1 
                {filter.TagsFilterSQL()}
                GROUP BY e.ContentId
                {filter.FilterSQL(_elementsFactory)}
                ) ids
                {filter.OrderSQL2(_elementsFactory)}
                {filter.LimitSQL()}";

                // Dapper buffers results by default, so the ids are already read when the
                // connection is disposed at the end of the using block.
                var ids = db.Query<long>(sql);
                // The counter turns result order into link priority, e.g. ids 42, 7, 19 get 0, 1,
                // 2 and come back in that order. It advances as the ids are enumerated, which the
                // join in the overload does once.
                var index = 0;

                return GetContents(ids.Select(s => new ContentInCategory { Id = 0, CategoryId = 0, ContentId = s, Priority = index++ }).AsQueryable());
            }
        }

        /// <summary>
        /// The content is found by slug alone across all types, taking the first match, then its
        /// current-language elements are filtered to schemas of the type with categorySlug and
        /// ordered by priority. Disabled schemas are not excluded here, and the elements are the
        /// tracked entities themselves. Null when no content has pageSlug.
        /// </summary>
        public IQueryable<Element> GetElements(string categorySlug, string pageSlug)
        {
            var content = _db.Contents.Include(s => s.ContentType).FirstOrDefault(x => x.Slug == pageSlug);
            if (content == null) return null;

            return _db.Elements.Join(_db.Schemas.Include(s => s.ContentType).Where(x => x.ContentType.Slug == categorySlug),
                                     c => c.SchemaId, s => s.Id, (c, s) => new { c, s })
                        .Where(x => x.c.ContentId == content.Id && x.c.Lang == CurrentLanguage)
                        .OrderBy(x => x.s.Priority)
                        .Select(x => x.c);
        }

        /// <summary>
        /// Returns the element only when it is in the request language and its schema row exists;
        /// otherwise null. The loaded schema serves only as that existence check.
        /// </summary>
        public Element GetElement(long id)
        {
            var element = _db.Elements.FirstOrDefault(x => x.Id == id && x.Lang == CurrentLanguage);
            if (element == null)
                return null;
            var sch = _db.Schemas.Include(t => t.ContentType).FirstOrDefault(x => x.Id == element.SchemaId);
            if (sch == null)
                return null;

            return element;
        }

        /// <summary>
        /// Finds an existing element through the context but writes through a separate Dapper
        /// connection, after normalising the value with the schema's ParseValue. A null value
        /// becomes an empty string before parsing. The returned element has its Id set in both
        /// branches.
        /// </summary>
        private Element AddOrUpdateElementByLanguage(Content content, Schema schema, string value, string lang)
        {
            value = value ?? string.Empty; // Убираем null

            var e = _db.Elements.FirstOrDefault(x => x.SchemaId == schema.Id && x.ContentId == content.Id && x.Lang == lang);
            // The explicit Open keeps one physical connection for the insert and the following
            // LAST_INSERT_ID query; MySQL scopes that id to the connection, so separate
            // connections would not return it.
            using (IDbConnection db = new MySql.Data.MySqlClient.MySqlConnection(_configuration["ConnectionStrings:DefaultConnection"]))
            {
                db.Open();
                if (e == null)
                {                    
                    e = new Element
                    {
                        SchemaId = schema.Id,
                        ContentId = content.Id,
                        Value = schema.ParseValue(value),
                        Lang = lang
                    };
                    db.Execute("INSERT INTO Elements (SchemaId, ContentId, Lang, Value) VALUES (@SchemaId, @ContentId, @Lang, @Value);", e);
                    e.Id = db.ExecuteScalar<long>("SELECT LAST_INSERT_ID();");
                }
                else
                {
                    // e was loaded tracked, so changing its Value also marks it modified for any
                    // later SaveChanges on the context, besides the direct UPDATE below.
                    e.Value = schema.ParseValue(value);
                    db.Execute("UPDATE Elements SET Value = @value WHERE Id = @id", new { value = e.Value, id = e.Id });
                }
            }
            return e;
        }

        /// <summary>
        /// Returns null when the content or schema id is unknown, else writes the value for the
        /// request language.
        /// </summary>
        public Element AddOrUpdateElement(long schemaId, long contentId, string value)
        {
            var content = _db.Contents.FirstOrDefault(x => x.Id == contentId);
            if (content == null) return null;
            var schema = _db.Schemas.FirstOrDefault(x => x.Id == schemaId);
            if (schema == null) return null;

            return AddOrUpdateElementByLanguage(content, schema, value, CurrentLanguage);
        }

        /// <summary>
        /// The content is chosen by slug alone, first match across types, and the schema slug is
        /// then resolved within that content's type.
        /// </summary>
        public Element AddOrUpdateElement(string schemaSlug, string contentSlug, string value)
        {
            var content = _db.Contents.FirstOrDefault(x => x.Slug == contentSlug);
            if (content == null) return null;
            var schema = _db.Schemas.FirstOrDefault(x => x.ContentTypeId == content.ContentTypeId && x.Slug == schemaSlug);
            if (schema == null) return null;

            return AddOrUpdateElementByLanguage(content, schema, value, CurrentLanguage);
        }

        /// <summary>
        /// Goes through GetElement, so only elements in the request language whose schema exists
        /// can be removed; other ids are ignored.
        /// </summary>
        public void RemoveElement(long id)
        {
            var item = GetElement(id);
            if (item != null)
            {
                _db.Remove(item);
                _db.SaveChanges();
            }
        }

        /// <summary>
        /// Both the schema and the content must exist; then only the request-language element for
        /// that pair is deleted, other languages stay.
        /// </summary>
        public void RemoveElement(long schemaId, long contentId)
        {
            var schema = _db.Schemas.Include(s => s.ContentType).FirstOrDefault(x => x.Id == schemaId);
            if (schema == null) return;
            var content = _db.Contents.Include(s => s.ContentType).FirstOrDefault(x => x.Id == contentId);
            if (content == null) return;
            var item = _db.Elements.FirstOrDefault(x => x.SchemaId == schemaId && x.ContentId == contentId && x.Lang == CurrentLanguage);
            if (item != null)
            {
                _db.Remove(item);
                _db.SaveChanges();
            }
        }

        /// <summary>
        /// Seeds the store from classes in the entry assembly marked with ContentTypeSlug: a
        /// missing type is created with the class name, the lowercased slug and description
        /// "built", and each Field-marked property whose slug has no schema yet becomes a new
        /// enabled schema. Existing types and schemas are not changed.
        /// </summary>
        public void Build()
        {
            var types = Assembly.GetEntryAssembly().GetTypes().Where(type => type.IsDefined(typeof(ContentTypeSlug), false));
            foreach (var type in types)
            {
                var contentTypeSlug = type.GetCustomAttribute<ContentTypeSlug>().Slug;
                var contentType = GetContentType(contentTypeSlug);
                if (contentType == null)
                {
                    // AddContentType returns null when the slug is already taken, and then the
                    // null check below skips this class's fields.
                    contentType = AddContentType(new ContentType
                    {
                        Name = type.Name,
                        Slug = contentTypeSlug.ToLower(),
                        Enabled = true,
                        Description = "built"
                    });
                }

                if (contentType != null)
                {
                    var props = type.GetProperties().Where(x => x.IsDefined(typeof(Field), false));
                    // New schemas get priorities after the existing count, e.g. two existing
                    // schemas and three new fields give priorities 3, 4 and 5.
                    var priority = GetSchemas(contentTypeSlug).Count() + 1;
                    foreach (var p in props)
                    {
                        var attr = p.GetCustomAttribute<Field>();
                        // The existence check queries the database each time, so a schema added
                        // earlier in this loop is already seen.
                        if (GetSchemas(contentTypeSlug).FirstOrDefault(x => x.Slug == attr.Slug) == null)
                        {
                            // An element with an empty value and no args is built only to take its
                            // default serialized args for the new schema.
                            var element = _elementsFactory.Create(attr.Type.ToString().ToLower(), "", new List<Arg>());
                            AddSchema(new Schema
                            {
                                ContentTypeId = contentType.Id,
                                Enabled = true,
                                Slug = attr.Slug.ToLower(),
                                Name = p.Name,
                                Element = attr.Type.ToString().ToLower(),
                                ElementArgs = element.SerializedArgs,
                                Priority = priority
                            });
                            priority++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one attributed object as a content item of the type named by its ContentTypeSlug.
        /// The item is matched by the object's Slug property and created when absent. Then its
        /// request-language elements are replaced with one per Field property that has a schema of
        /// the same slug. All database work runs in one transaction on a new connection; true only
        /// after commit, false when the attribute, the type or the Slug value is missing, or on any
        /// exception.
        /// </summary>
        public bool Save<T>(T type)
        {
            var result = false;
            var attr = type.GetType().GetCustomAttribute<ContentTypeSlug>();
            if (attr != null)
            {
                using (IDbConnection db = new MySql.Data.MySqlClient.MySqlConnection(_configuration["ConnectionStrings:DefaultConnection"]))
                {
                    db.Open();

                    var ct = db.Query<ContentType>("SELECT * FROM ContentTypes WHERE Slug = @slug", new { slug = attr.Slug }).SingleOrDefault();
                    if (ct != null)
                    {
                        // Slug and Tags are read by property name; a missing property gives null,
                        // and a null slug skips saving entirely.
                        var contentSlug = type.GetType().GetProperty("Slug")?.GetValue(type);
                        var tags = type.GetType().GetProperty("Tags")?.GetValue(type);
                        if (contentSlug != null)
                        {
                            using (var transaction = db.BeginTransaction())
                            {
                                try
                                {
                                    var content = db.Query<Content>("SELECT * FROM Contents WHERE ContentTypeId = @contentType AND Slug = @slug", new { contentType = ct.Id, slug = contentSlug }, transaction).SingleOrDefault();
                                    if(content == null)
                                    {
                                        var sql = "INSERT INTO Contents (Slug, ContentTypeId, Description, Enabled, Tags, Seo) VALUES (@slug, @contentTypeId, @description, @enabled, @tags, @seo); SELECT * FROM Contents WHERE Id = LAST_INSERT_ID()";
                                        // One command inserts the row and selects it back by
                                        // LAST_INSERT_ID, so the new id is read in the same
                                        // connection and transaction. Description and SEO start
                                        // empty; tags default to an empty string.
                                        content = db.Query<Content>(sql, new { slug = contentSlug, contentTypeId = ct.Id, description = "", enabled = true, tags = tags ?? "", seo = "" }, transaction).SingleOrDefault();                                        
                                    }                                                                        
                                    
                                    var properties = type.GetType().GetProperties().Where(x => x.IsDefined(typeof(Field), false));

                                    var schemas = db.Query<Schema>("SELECT * FROM `Schemas` WHERE ContentTypeId = @contentType", new { contentType = ct.Id }, transaction);

                                    // Field slugs and schema slugs are matched ignoring case;
                                    // properties without a schema and schemas without a property
                                    // produce no rows.
                                    var fields = properties.Join(schemas, p => p.GetCustomAttribute<Field>().Slug.ToLower(), s => s.Slug.ToLower(), (p, s) => new { value = p.GetValue(type), schema = s, fieldType = p.GetCustomAttribute<Field>().Type });

                                    // Deleting first means that, in the request language, only the
                                    // values written below remain, including for schemas with no
                                    // matching property; other languages are untouched.
                                    db.Execute("DELETE FROM Elements WHERE ContentId = @contentId AND Lang = @lang", new { contentId = content.Id, lang = CurrentLanguage }, transaction);

                                    var sqlElement = "INSERT INTO Elements (SchemaId, ContentId, Lang, Value) VALUES (@SchemaId, @ContentId, @Lang, @Value);";
                                    foreach (var item in fields)
                                    {
                                        // A null property value is stored as an empty string;
                                        // anything else goes through ToString and the schema's
                                        // ParseValue, e.g. an int 5 is parsed as "5".
                                        db.Execute(sqlElement, new
                                        {
                                            SchemaId = item.schema.Id,
                                            ContentId = content.Id,
                                            Lang = CurrentLanguage,
                                            Value = item.value == null ? "" : item.schema.ParseValue(item.value.ToString()),
                                        }, transaction);
                                    }

                                    transaction.Commit();
                                    result = true;
                                }
                                catch (System.Exception)
                                {
                                    transaction.Rollback();
                                }
                            }
                        }                        
                    }
                    db.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Like Save for one object, but every object is written inside one transaction, so one
        /// exception rolls back all of them and returns false. The attribute and content type come
        /// from the first object only. Objects with a null slug are skipped without failing the
        /// batch.
        /// </summary>
        public bool Save<T>(IEnumerable<T> types)
        {
            // Count() and First() each enumerate the sequence, and the loop below enumerates it
            // again.
            if (types == null || types.Count() == 0)
                return false;

            var result = false;
            var attr = types.First().GetType().GetCustomAttribute<ContentTypeSlug>();
            if (attr != null)
            {
                using (IDbConnection db = new MySql.Data.MySqlClient.MySqlConnection(_configuration["ConnectionStrings:DefaultConnection"]))
                {
                    db.Open();

                    var ct = db.Query<ContentType>("SELECT * FROM ContentTypes WHERE Slug = @slug", new { slug = attr.Slug }).SingleOrDefault();
                    if (ct != null)
                    {
                        using (var transaction = db.BeginTransaction())
                        {
                            try
                            {
                                foreach (var type in types)
                                {
                                    var contentSlug = type.GetType().GetProperty("Slug")?.GetValue(type);
                                    var tags = type.GetType().GetProperty("Tags")?.GetValue(type);
                                    if (contentSlug != null)
                                    {
                                        var content = db.Query<Content>("SELECT * FROM Contents WHERE ContentTypeId = @contentType AND Slug = @slug", new { contentType = ct.Id, slug = contentSlug }, transaction).SingleOrDefault();
                                        if (content == null)
                                        {
                                            var sql = "INSERT INTO Contents (Slug, ContentTypeId, Description, Enabled, Tags, Seo) VALUES (@slug, @contentTypeId, @description, @enabled, @tags, @seo); SELECT * FROM Contents WHERE Id = LAST_INSERT_ID()";
                                            content = db.Query<Content>(sql, new { slug = contentSlug, contentTypeId = ct.Id, description = "", enabled = true, tags = tags ?? "", seo = "" }, transaction).SingleOrDefault();
                                        }

                                        var properties = type.GetType().GetProperties().Where(x => x.IsDefined(typeof(Field), false));

                                        var schemas = db.Query<Schema>("SELECT * FROM `Schemas` WHERE ContentTypeId = @contentType", new { contentType = ct.Id }, transaction);

                                        var fields = properties.Join(schemas, p => p.GetCustomAttribute<Field>().Slug.ToLower(), s => s.Slug.ToLower(), (p, s) => new { value = p.GetValue(type), schema = s, fieldType = p.GetCustomAttribute<Field>().Type });

                                        db.Execute("DELETE FROM Elements WHERE ContentId = @contentId AND Lang = @lang", new { contentId = content.Id, lang = CurrentLanguage }, transaction);

                                        var sqlElement = "INSERT INTO Elements (SchemaId, ContentId, Lang, Value) VALUES (@SchemaId, @ContentId, @Lang, @Value);";
                                        foreach (var item in fields)
                                        {
                                            db.Execute(sqlElement, new
                                            {
                                                SchemaId = item.schema.Id,
                                                ContentId = content.Id,
                                                Lang = CurrentLanguage,
                                                Value = item.value == null ? "" : item.schema.ParseValue(item.value.ToString()),
                                            }, transaction);
                                        }
                                    }
                                }
                                transaction.Commit();
                                result = true;
                            }
                            catch
                            {
                                transaction.Rollback();
                            }
                        }
                    }
                    db.Close();
                }
            }
            return result;
        }
    }
}
