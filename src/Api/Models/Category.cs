/*
 * Defines the models the content API returns: a category holds contents, each content holds
 * elements, and an element of type "category" can hold further contents, giving a tree. CTEResult
 * is the flat row shape Dapper fills from the recursive query before the rows are grouped into
 * that tree.
 */
using System.Collections.Generic;
using System.Linq;

namespace IxlaVo.AspNetCore.Api.Models
{
    public class Category
    {
        public string Slug { get; set; }
        public string Title { get; set; }
        public string Type => "category";
        public IList<Content> Contents { get; set; }
        public ContentType ContentType { get; set; }
    }

    public class Content
    {
        public string Slug { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public string Tags { get; set; }
        public List<Element> Elements { get; set; }

        /// <summary>
        /// Returns the first element with the slug, or null, also when Elements is null.
        /// </summary>
        public Element GetElement(string slug)
        {
            if (Elements == null) return null;
            return Elements.FirstOrDefault(x => x.Slug == slug);
        }

        /// <summary>
        /// Looks up each comma-separated, trimmed slug in order. A slug with no match adds a null
        /// entry, so results line up with the input. Returns null when Elements is null.
        /// </summary>
        public IEnumerable<Element> GetElements(string slugs)
        {
            if (Elements == null) return null;
            var s = slugs.Split(',');
            var result = new List<Element>();
            foreach (var item in s) 
                result.Add(Elements.FirstOrDefault(x => x.Slug == item.Trim()));
            return result;
        }
    }

    /// <summary>
    /// Lower-case property names match the query's column aliases, so Dapper can fill them.
    /// </summary>
    public class CTEResult
    {
        private Services.Hid _hid;
        private string _hierarchy;

        public Services.Hid Hid => _hid;
        /// <summary>
        /// Setting hid also parses it into Hid, which tree building uses for ordering and ancestry;
        /// reading returns the raw string.
        /// </summary>
        public string hid
        {
            get => _hierarchy;
            set
            {
                _hierarchy = value;
                _hid = new Services.Hid(value);
            }
        }
        public int lvl { get; set; }
        public long pcid { get; set; }
        public long cid { get; set; }
        public string ctype { get; set; }
        public string cslug { get; set; }
        public string cdescription { get; set; }
        public string ctags { get; set; }
        public string val { get; set; }
        public string slug { get; set; }
        public string type { get; set; }
        public long prio { get; set; }
        public long catid { get; set; }
    }

    public class Element
    {
        public string Type { get; set; }
        public string Value { get; set; }
        public string Slug { get; set; }
        /// <summary>
        /// Filled only for elements of type "category", null otherwise.
        /// </summary>
        public IList<Content> Contents { get; set; }
    }

    /// <summary>
    /// Window over a nested category by priority: Count entries starting after Offset.
    /// </summary>
    public class Limit
    {
        public string Category { get; set; }
        public int Offset { get; set; }
        public int Count { get; set; }
    }

    public class CollectionResult<T>
    {
        public int _count { get; set; }
        public int _offset { get; set; }
        public int _total { get; set; }
        public IList<T> _items { get; set; }
    }

    public class Schema
    {
        public string Slug { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
    }

    public class ContentType
    {
        public string Slug { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public IList<Schema> Schemas { get; set; }
    }
}
