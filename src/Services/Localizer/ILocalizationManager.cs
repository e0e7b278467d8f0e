/*
 * Contract for managing localization: cultures, languages, and keyed text resources that can be
 * queried, added or updated, removed, looked up in both directions, and exchanged in bulk.
 */
using System.Collections.Generic;
using System.Linq;
using IxlaVo.AspNetCore.Extensions.Localization;
using Culture = IxlaVo.AspNetCore.Extensions.Localization.Culture;

namespace IxlaVo.AspNetCore.Services.Localizer
{
    public interface ILocalizationManager
    {
        IEnumerable<Culture> GetCurtures();
        void AddCurlture(string name);

        IEnumerable<string> GetLanguages();

        IQueryable<string> GetKeys();
        IQueryable<Resource> GetResources();

        void AddOrUpdate(string key, string value);

        /// <summary>
        /// Removal takes a numeric id, while AddOrUpdate identifies entries by key.
        /// </summary>
        void Remove(int id);

        /// <summary>
        /// If not present, returns null
        /// </summary>
        string FindKeyByValue(string value);

        string GetValue(string key);

        /// <summary>
        /// Export and Import both use ResourceItem sequences.
        /// </summary>
        IEnumerable<ResourceItem> Export();

        IEnumerable<ResourceItem> Import(IEnumerable<ResourceItem> data, bool replace);
    }
}
