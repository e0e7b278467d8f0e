using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ImageMagick;
using IxlaVo.AspNetCore.Interfaces;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;

namespace IxlaVo.AspNetCore.Services.Gallery
{
    /// <summary>
    /// Keeps the original of each image at {Path}/{FileName} under the web root and each width
    /// variant at {Path}/{width}/{FileName}, as GalleryMiddleware serves them. With UseSeafile,
    /// every file written or deleted gets a marker under wwwroot/filelog for SeafileBackupService.
    /// </summary>
    public class GalleryManager : IGallery
    {
        private readonly GalleryDbContext _db;
        private readonly IWebHostEnvironment _env;
        private readonly IOptions<Configurations.Gallery> _options;
        private readonly Configurations.Gallery _settings;

        public string Name => "gallery";

        public GalleryManager(GalleryDbContext db, IWebHostEnvironment env, IOptions<Configurations.Gallery> options)
        {
            _db = db;
            _env = env;
            _options = options;
            _settings = options.Value;
        }

        private string GalleryPath => Path.Combine(_env.WebRootPath, _settings.Path.Trim('/'));

        private string FilePath(Image image, int width = 0) => width == 0
            ? Path.Combine(GalleryPath, image.FileName)
            : Path.Combine(GalleryPath, width.ToString(), image.FileName);

        public IQueryable<Image> GetAllImages() => _db.Images;

        public Image GetImage(Guid id)
        {
            var image = _db.Images.FirstOrDefault(x => x.Id == id);
            if (image != null)
                image.ExistingWidths = Widths(image);
            return image;
        }

        /// <summary>
        /// The url of the original under the gallery path, or null for an unknown slug.
        /// </summary>
        public string GetImageUrl(string slug)
        {
            var image = _db.Images.FirstOrDefault(x => x.Slug == slug);
            return image == null ? null : $"{_settings.Path}/{image.FileName}";
        }

        /// <summary>
        /// Stores the record; the original is then written to {Path}/{FileName}.
        /// </summary>
        public Image AddImage(string description, string extension, int width, string slug)
        {
            var image = Create(slug, description, width, 0);
            image.FileName = $"{image.Id}.{extension.TrimStart('.')}";
            _db.Add(image);
            _db.SaveChanges();
            return image;
        }

        public Image UpdateImage(Guid id, string description, string slug)
        {
            var image = _db.Images.FirstOrDefault(x => x.Id == id);
            if (image == null)
                return null;
            image.Description = description;
            image.Slug = slug;
            _db.SaveChanges();
            return image;
        }

        /// <summary>
        /// Deletes the record, the original and every variant.
        /// </summary>
        public bool RemoveImage(Guid id)
        {
            var image = _db.Images.FirstOrDefault(x => x.Id == id);
            if (image == null)
                return false;
            foreach (var width in Widths(image))
                DeleteFile(FilePath(image, width));
            DeleteFile(FilePath(image));
            _db.Remove(image);
            _db.SaveChanges();
            return true;
        }

        /// <summary>
        /// A new image with its own id, not yet stored.
        /// </summary>
        public Image Create(string slug, string description, int width, int height)
        {
            return new Image { Id = Guid.NewGuid(), Slug = slug, Description = description, Width = width, Height = height };
        }

        /// <summary>
        /// The width folders under the gallery path, smallest first.
        /// </summary>
        public IEnumerable<int> AllowedWidths()
        {
            if (!Directory.Exists(GalleryPath))
                return new List<int>();
            return Directory.EnumerateDirectories(GalleryPath)
                .Select(s => int.TryParse(Path.GetFileName(s), out var n) ? n : 0)
                .Where(x => x > 0)
                .OrderBy(x => x)
                .ToList();
        }

        public IEnumerable<int> ExistingWidths(Guid id)
        {
            var image = _db.Images.FirstOrDefault(x => x.Id == id);
            if (image == null)
                return new List<int>();
            return Widths(image);
        }

        private IEnumerable<int> Widths(Image image) => AllowedWidths().Where(x => File.Exists(FilePath(image, x))).ToList();

        /// <summary>
        /// Resizes the original to the width, keeping its aspect; a width at or above the
        /// original's keeps its size.
        /// </summary>
        public Image AddOrUpdateVariant(Guid id, int width)
        {
            var image = _db.Images.FirstOrDefault(x => x.Id == id);
            if (image == null || width <= 0)
                return null;
            var target = FilePath(image, width);
            var exists = File.Exists(target);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (var variant = new MagickImage(FilePath(image)))
            {
                if (width < variant.Width)
                    variant.Resize((uint)width, (uint)(variant.Height * width / variant.Width));
                variant.Write(target);
            }
            Log(target, exists ? "update" : "create");
            image.ExistingWidths = Widths(image);
            return image;
        }

        public void RemoveVariant(Guid id, int width)
        {
            var image = _db.Images.FirstOrDefault(x => x.Id == id);
            if (image != null)
                DeleteFile(FilePath(image, width));
        }

        public int GetImagesCountInWidth(int width) => GetFilesInWidth(width).Count();

        public IEnumerable<string> GetFilesInWidth(int width)
        {
            var folder = Path.Combine(GalleryPath, width.ToString());
            if (!Directory.Exists(folder))
                return new List<string>();
            return Directory.EnumerateFiles(folder).Select(Path.GetFileName).ToList();
        }

        /// <summary>
        /// Stores a record for each file of the gallery path whose extension is allowed, and marks
        /// it for backup. A file already stored is skipped unless force, which reads its width
        /// again. With fileasslug the slug is the file name without extension, else a new id.
        /// </summary>
        public IEnumerable<ImportFileInfo> ImportImages(bool fileasslug, bool force)
        {
            var result = new List<ImportFileInfo>();
            if (!Directory.Exists(GalleryPath))
                return result;
            var extensions = _settings.Extensions.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (var file in Directory.EnumerateFiles(GalleryPath).Where(x => extensions.Contains(Path.GetExtension(x).TrimStart('.').ToLower())))
            {
                var name = Path.GetFileName(file);
                var image = _db.Images.FirstOrDefault(x => x.FileName == name);
                if (image != null && !force)
                {
                    result.Add(new ImportFileInfo { FileName = name, Status = "exists" });
                    continue;
                }
                Log(file, image == null ? "create" : "update");
                if (image == null)
                {
                    image = Create(fileasslug ? Path.GetFileNameWithoutExtension(name) : Guid.NewGuid().ToString("N"), name, 0, 0);
                    image.FileName = name;
                    _db.Add(image);
                }
                image.Width = ReadWidth(file);
                _db.SaveChanges();
                result.Add(new ImportFileInfo { FileName = name, Status = "imported" });
            }
            return result;
        }

        public Dictionary<string, string> GetImageItems() => GetImageItems(_settings.Path);

        /// <summary>
        /// Each image's url under the given base url, with its description or else its slug.
        /// </summary>
        public Dictionary<string, string> GetImageItems(string url)
        {
            return _db.Images.OrderBy(x => x.Slug).ToList()
                .ToDictionary(s => $"{url}/{s.FileName}", s => string.IsNullOrEmpty(s.Description) ? s.Slug : s.Description);
        }

        public IManagedPageInjector New()
        {
            return new GalleryManager(_db, _env, _options);
        }

        private static int ReadWidth(string file)
        {
            try
            {
                return (int)new MagickImageInfo(file).Width;
            }
            catch (MagickException)
            {
                return 0;
            }
        }

        private void DeleteFile(string file)
        {
            if (!File.Exists(file))
                return;
            File.Delete(file);
            Log(file, "delete");
        }

        /// <summary>
        /// Writes the operation into wwwroot/filelog/{the file's path under the web root}.
        /// </summary>
        private void Log(string file, string operation)
        {
            if (!_settings.UseSeafile)
                return;
            var marker = Path.Combine(_env.WebRootPath, "filelog", Path.GetRelativePath(_env.WebRootPath, file));
            Directory.CreateDirectory(Path.GetDirectoryName(marker));
            File.WriteAllText(marker, operation);
        }
    }
}
