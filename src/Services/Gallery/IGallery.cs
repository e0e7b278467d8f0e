/*
 * Contract for an image gallery service that is also a managed page injector. Images are queried,
 * fetched by id, added, updated and removed; per-image width variants are listed, added or
 * removed; files can be imported; and images can be mapped to string key/value items.
 */
using IxlaVo.AspNetCore.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxlaVo.AspNetCore.Services.Gallery
{
    public interface IGallery : IManagedPageInjector
    {
        IQueryable<Image> GetAllImages();

        Image GetImage(Guid id);

        string GetImageUrl(string slug);

        Image AddImage(string description, string extension, int width, string slug);

        Image UpdateImage(Guid id, string description, string slug);

        bool RemoveImage(Guid id);

        Image Create(string slug, string description, int width, int height);

        IEnumerable<int> AllowedWidths();

        IEnumerable<int> ExistingWidths(Guid id);

        /// <summary>
        /// Variants are keyed by image id plus width, and AllowedWidths lists the widths the
        /// service offers.
        /// </summary>
        Image AddOrUpdateVariant(Guid id, int width);

        void RemoveVariant(Guid id, int width);

        int GetImagesCountInWidth(int width);

        IEnumerable<string> GetFilesInWidth(int width);

        /// <summary>
        /// Both flags are passed through unchanged to the import.
        /// </summary>
        IEnumerable<ImportFileInfo> ImportImages(bool fileasslug, bool force);

        Dictionary<string,string> GetImageItems();

        Dictionary<string, string> GetImageItems(string url);
    }
}
