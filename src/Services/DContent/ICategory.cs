/*
 * Contract for category management. It covers lookup, copy and removal by id or slug, and static
 * membership with a priority per entry. It also covers filter categories, whose entry ids come
 * from a Filter applied within a content type; GetFilter parses that Filter from JSON.
 */
using System.Collections.Generic;
using System.Linq;
using IxlaVo.AspNetCore.Services.DContent.Rules;

namespace IxlaVo.AspNetCore.Services.DContent
{
    /// <summary>
    /// Categories of entries: static ones kept in priority order, and filter ones filled by their
    /// stored filter.
    /// </summary>
    public interface ICategory
    {
        IEnumerable<OrderType> OrderingTypes { get; }
        IEnumerable<NextComparerType> NextComparers { get; }
        IEnumerable<BaseRule> FilterRules { get; }

        Category Add(Category model);
        void AddContent(long id, long contentId);
        Category Copy(long id, string slug, string title);
        Category Get(long id);
        Category Get(string slug);
        IQueryable<Category> GetAll();
        void Remove(long id);
        void Remove(string slug);
        void RemoveContent(long id, long contentId);
        void SetContentPriority(long id, long contentId, int priority);
        /// <summary>
        /// The id and slug overloads return the same ContentInCategory rows as an unexecuted
        /// IQueryable, so callers can add ordering or paging before the query runs.
        /// </summary>
        IQueryable<ContentInCategory> StaticContentIds(long id);
        IQueryable<ContentInCategory> StaticContentIds(string slug);
        Category Update(Category model);
        IEnumerable<long> ContentIdsByFilter(long id);
        IEnumerable<long> ContentIdsByFilter(long contentTypeId, Filter filter);
        void ClearContents(long id);
        void AddContents(long id, IEnumerable<long> contentIds);
        void RebuldContents(long contentTypeId);
        Filter GetFilter(string filterjson);
    }
}
