using System.Collections.Generic;

namespace IxlaVo.AspNetCore.Services.Seo
{
    /// <summary>
    /// Keeps track of seo attribute
    /// </summary>
    public interface ISeoRepository
    {
        /// <summary>
        /// Adds or updates a seo value if the name is registered. Does nothing if the name is unknown
        /// </summary>
        SeoAttribute AddOrUpdateSeoAttribute(string url, string name, string value);

        /// <summary>
        /// Returns a seo value of a page. Returns null if name is unknown
        /// </summary>
        string GetSeoAttributeValue(string url, string name);

        /// <summary>
        /// Enumerate all urls of seo attributes
        /// </summary>
        IEnumerable<string> GetSeoUrls();

        /// <summary>
        /// Removes a seo attribute
        /// </summary>
        void RemoveSeoAttribute(string url, string name);
    }
}
