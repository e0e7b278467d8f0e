/*
 * Contract for a localization store: list languages, query keys and Resource rows, add or update a
 * value by key, and remove a resource by numeric id.
 */
using IxlaVo.AspNetCore.Extensions.Localization;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace IxlaVo.AspNetCore.Services.Localizer
{
    public interface ILocalization
    {
        IEnumerable<string> GetLanguages();
        IQueryable<string> GetKeys();
        IQueryable<Resource> GetResources();
        void AddOrUpdate(string key, string value);
        void Remove(int id);
    }
}
