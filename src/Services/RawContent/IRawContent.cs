/*
 * Contract for a raw content store that is also a managed page injector. Contents are looked up by
 * id or slug together with a url, searched by text, added or updated, and removed. GetPageContent
 * gathers a url's contents into a dictionary of html elements.
 */
using IxlaVo.AspNetCore.Interfaces;
using IxlaVo.AspNetCore.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxlaVo.AspNetCore.Services.RawContent
{
    using RawContent = IxlaVo.AspNetCore.Models.RawContent;

    public interface IRawContent : IManagedPageInjector
    {
        string RebuildKey { get; }

        void Init(string slug, string url);

        /// <summary>
        /// Returns an int for each url key, for the content with this id.
        /// </summary>
        Dictionary<string, int> GetUrlStatus(Guid id, IEnumerable<string> urls);

        IQueryable<RawContent> GetContents();

        IQueryable<RawContent> GetContents(string url);

        /// <summary>
        /// returns all texts if url=null
        /// </summary>
        IQueryable<RawContent> Search(string text, string url="");

        /// <summary>
        /// Both overloads pair a key, id or slug, with a url.
        /// </summary>
        RawContent Get(Guid id, string url);
        RawContent Get(string slug, string url);       

        RawContent AddOrUpdate(RawContent content);

        void Remove(Guid id);

        Dictionary<string, RawHtmlElement> GetPageContent(string url);
    }
}
