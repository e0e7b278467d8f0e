/*
 * Contract for the content store, in four groups: content types, their schemas, entries with tags
 * and search, and elements that hold a value per schema and entry. The many IQueryable results are
 * not yet executed, so callers can filter or page them before they reach the database. Build and
 * the generic Save overloads sit alongside these groups.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace IxlaVo.AspNetCore.Services.DContent
{
    /// <summary>
    /// Content types with their schemas, entries with their elements per language, and classes
    /// stored as content types.
    /// </summary>
    public interface IContent
    {
        IQueryable<ContentType> GetContentTypes();
        ContentType GetContentType(long id);
        ContentType GetContentType(string slug);
        ContentType AddContentType(ContentType model);
        ContentType UpdateContentType(ContentType model);
        void RemoveContentType(long id);
        ContentType CloneContentType(long id, string newslug);
        ContentType Copy(long id, string slug, string title, string description, bool enabled);

        IQueryable<Schema> GetSchemas(long contentTypeId);
        IQueryable<Schema> GetSchemas(string contentTypeSlug);
        Schema GetSchema(long id);
        Schema AddSchema(Schema model);
        Schema UpdateSchema(Schema model);
        bool CopySchema(long id, long toContentTypeId);
        void RemoveSchema(long id);
        int CopyNotEmptyValues(long schemaId, string targetLanguage);

        IQueryable<Content> GetContents();
        Content GetContent(long id);
        Content AddContent(Content model);
        Content UpdateContent(Content model);
        void RemoveContent(long id);
        IEnumerable<string> GetAllTags();
        IEnumerable<SelectListItem> GetSelectListTags(IEnumerable<string> selectedValue);
        /// <summary>
        /// Search is limited to one content type, given by its id.
        /// </summary>
        IQueryable<Content> Search(string text, long contentTypeId);
        IQueryable<Content> GetContents(IQueryable<ContentInCategory> contentInCategories);
        Content Copy(long id, string slug, string description, bool enabled);
        IEnumerable<Content> GetContents(string contentTypeSlug, Filter filter);

        IQueryable<Element> GetElements(string categorySlug, string pageSlug);
        Element GetElement(long id);
        /// <summary>
        /// One overload addresses the element by schema and content ids, the other by their slugs.
        /// Both take the value as a string.
        /// </summary>
        Element AddOrUpdateElement(long schemaId, long contentId, string value);
        Element AddOrUpdateElement(string schemaSlug, string contentSlug, string value);
        void RemoveElement(long id);
        void RemoveElement(long schemaId, long contentId);

        void Build();
        /// <summary>
        /// Save accepts one value or a sequence of values of any type T and reports the outcome as
        /// a bool.
        /// </summary>
        bool Save<T>(T type);
        bool Save<T>(IEnumerable<T> types);
    }
}
