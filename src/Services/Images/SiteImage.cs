/*
 * Produces responsive WebP copies of images under the web root and caches the markup that points
 * at them. Get looks up a path in the memory cache; on a miss it puts the path in a static pending
 * set and returns null. Rebuild, run by ImagesBuilderService, resizes each pending source into a
 * random slug folder through AddOrUpdate and fills in the entry's slug and markup. The next Get
 * for that path moves the entry into the cache. At start, Setup restores cache entries from the
 * slug folders and their source.txt files, and deletes folders whose source is gone.
 */
using ImageMagick;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using shortid;
using shortid.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel.DataAnnotations;
using IxlaVo.AspNetCore.Thread;

namespace IxlaVo.AspNetCore.Services.Images
{
    public class SiteImage
    {
        [Key]
        [Required]
        public string Path { get; set; }
        public string Slug { get; set; }
        public string Title { get; set; }
        public string ImgSrcSet { get; set; }
        public string BackgroundSet { get; set; }
        
        public string PictureTag { get; set; }

        /// <summary>
        /// Parses the JSON that BuildSet writes for backgroundset back into width-to-URL pairs,
        /// anew on each read; a null or empty BackgroundSet gives an empty dictionary.
        /// </summary>
        public Dictionary<int, string> BackgroundSets
        {
            get
            {
                if (string.IsNullOrEmpty(BackgroundSet))
                    return new Dictionary<int, string>();
                return JsonConvert.DeserializeObject<Dictionary<int, string>>(BackgroundSet);
            }
        }
    }

    public class SiteImageRepository : IImages
    {
        /// <summary>
        /// Cache keys are this prefix plus the web path, e.g. siteimage./img/a.jpg, and Get, Remove
        /// and Setup all use them.
        /// </summary>
        private const string Prefix = "siteimage.";
        private readonly IWebHostEnvironment _host;
        private readonly IMemoryCache _cache;
        private readonly SiteImagesConfiguration _config;
        private string _basePath;
        private readonly ILogger<SiteImageRepository> _logger;
        /// <summary>
        /// Paths asked for but not yet cached; static so all instances share it, though each
        /// constructor replaces it with an empty set. Entries are matched by Path rather than by
        /// set equality.
        /// </summary>
        private static HashSet<SiteImage> _images;

        public SiteImageRepository(IWebHostEnvironment host, IMemoryCache cache, IOptions<SiteImagesConfiguration> config, ILogger<SiteImageRepository> logger)
        {
            _host = host;
            _logger = logger;
            _cache = cache;
            _config = config.Value;
            // Storage is a web-style relative path, e.g. media/sized becomes <webroot>/media/sized
            // on disk, created when missing; BuildSet puts the raw Storage value in URLs.
            _basePath = Path.Combine(_host.WebRootPath, _config.Storage.Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(_basePath))
                Directory.CreateDirectory(_basePath);
            _images = new HashSet<SiteImage>();
        }

        public string StoragePath { get { return _basePath; } }

        public int[] Screens
        {
            get
            {
                // Widths in descending order; AddOrUpdate writes one WebP for each width not above
                // the source width, so a 1000px source gets 960 down to 320, and a source under
                // 320px gets none.
                return new int[] { 5120, 4096, 3840, 3000, 2960, 2880, 2736, 2732, 2560, 2388, 2304, 2224, 2160, 2048, 1920, 1680, 1600, 1536, 1440, 1366, 1284, 1280, 1242, 1200, 1170, 1125, 1080, 1024, 960, 900, 854, 828, 800, 768, 750, 720, 640, 600, 540, 480, 320
                };
            }
        }

        /// <summary>
        /// Builds markup from the WebP files in a slug folder; each file name must be a plain
        /// integer width or parsing throws. Widths are sorted ascending (picture sources descending,
        /// so the first min-width that fits is the widest), and an absent folder gives an empty
        /// string.
        /// </summary>
        private string BuildSet(string path, string tag)
        {
            string result = string.Empty;
            var dir = Path.Combine(StoragePath, path);
            if (Directory.Exists(dir))
            {
                var sizes = Directory.EnumerateFiles(dir, "*.webp").Select(s => int.Parse(Path.GetFileNameWithoutExtension(s))).OrderBy(x => x).ToList();
                var backgroundSets = new Dictionary<int, string>();
                for (var x = 0; x < sizes.Count(); x++)
                {
                    // URL form with forward slashes, e.g. /media/sized/Ab3dE9xZ/640.webp.
                    var relativePath = $"/{_config.Storage}/{path}/{sizes.ElementAt(x)}.webp";
                    switch (tag)
                    {
                        case "srcset":
                            // For widths 320 and 640 this builds ".../320.webp 320w, .../640.webp
                            // 640w", with no comma after the last.
                            result += $"{relativePath} {sizes.ElementAt(x)}w";

                            if (x < sizes.Count() - 1)
                            {
                                result += ", ";
                            }
                            break;

                        case "backgroundset":
                            backgroundSets.Add(sizes.ElementAt(x), relativePath);
                            // The JSON is written only once the last width is added, so a folder
                            // with no WebP files leaves the result empty.
                            if (x == sizes.Count() - 1)
                            {
                                result = JsonConvert.SerializeObject(backgroundSets);
                            }
                            break;

                        case "picture":
                            // Each source is put in front, so widths 320 then 640 yield the 640
                            // source (min-width 640px) first, then the 320 one.
                            result = $"<source srcset=\"{relativePath}\" media=\"(min-width: {sizes.ElementAt(x)}px)\">" + result;
                            break;
                    }
                }
            }
            return result;
        }

        public async Task<SiteImage> AddOrUpdate(string path, string title = "")
        {
            // The path is appended as is to the web root, so it needs a leading slash, e.g.
            // /img/a.jpg; a missing file gives null.
            var fileInfo = new FileInfo(_host.WebRootPath + path.Replace('/', Path.DirectorySeparatorChar));
            if (!fileInfo.Exists)
                return await Task.FromResult<SiteImage>(null);
            using var image = new MagickImage(fileInfo);
            var size = image.Width;
            // Each call makes a new eight-character folder of letters and digits, so adding the
            // same path twice leaves two folders; this method does not remove the older one.
            var slug = ShortId.Generate(new GenerationOptions { Length = 8, UseNumbers = true, UseSpecialCharacters = false });
            var dest = Path.Combine(StoragePath, slug);
            if (!Directory.Exists(dest))
                Directory.CreateDirectory(dest);
            // Records the web path so Setup can map the folder back to its source after a restart.
            File.WriteAllText(Path.Combine(dest, "source.txt"), path);
            var sizes = Screens.Where(x => x <= size);
            foreach (var sz in sizes)
            {
                var filename = Path.Combine(dest, $"{sz}.webp");
                if (File.Exists(filename))
                    File.Delete(filename);
                // Reloaded for each width so every resize starts from the full original rather
                // than from a smaller copy.
                using var newImage = new MagickImage(fileInfo);
                newImage.Format = MagickFormat.WebP;
                // Writes lossy WebP.
                newImage.Settings.SetDefine(MagickFormat.WebP, "lossless", "false");
                var newHeight = newImage.Height;
                // Only narrower widths are resized, the height scaled by the same ratio with
                // integer truncation: 2000x1000 at 960 gives 960x480. A width equal to the source
                // is written unscaled.
                if (sz < newImage.Width)
                {
                    newHeight = (uint)((newImage.Height * sz) / newImage.Width);
                    newImage.Resize((uint)sz, newHeight);
                }
                newImage.Write(filename);
            }
            return await Task.FromResult<SiteImage>(new SiteImage
            {
                Path = path,
                Slug = slug,
                Title = title,
                ImgSrcSet = BuildSet(slug, "srcset"),
                BackgroundSet = BuildSet(slug, "backgroundset"),
                PictureTag = BuildSet(slug, "picture")
            });
        }

        /// <summary>
        /// Acts only when the path is in the cache: it deletes the slug folder with all its files
        /// and drops the cache entry. An uncached path, including one still pending, is left alone.
        /// </summary>
        public async Task Remove(string path)
        {
            if (_cache != null && _cache.TryGetValue<SiteImage>($"{Prefix}{path}", out SiteImage image))
            {
                if (image != null)
                {
                    var folder = Path.Combine(StoragePath, image.Slug);
                    if (Directory.Exists(folder))
                        Directory.Delete(folder, true);
                    _cache.Remove($"{Prefix}{path}");
                    _logger?.LogWarning($"Removed image: {path}");
                    await Task.FromResult(true);
                }
            }
            await Task.FromResult(false);
        }
        
        /// <summary>
        /// Returns null until a path is built: the first call for an uncached path queues it,
        /// Rebuild gives it a slug, and a later call caches and returns it. A null value found in
        /// the cache is removed and null is returned.
        /// </summary>
        public SiteImage Get(string path)
        {
            if (_cache != null)
            {
                if (_cache.TryGetValue($"{Prefix}{path}", out SiteImage siteImage))
                {
                    if (siteImage == null)
                        _cache.Remove($"{Prefix}{path}");
                    else
                    {
                        _cache.Set($"{Prefix}{path}", siteImage);
                        return siteImage;
                    }
                }
                else
                {
                    var pending = _images.FirstOrDefault(x => x.Path == path);
                    // The path is queued once; an entry still lacking a slug falls through to
                    // return null.
                    if (pending == null)
                        _images.Add(new SiteImage { Path = path });
                    else if (!string.IsNullOrEmpty(pending.Slug))
                    {
                        _cache.Set($"{Prefix}{path}", pending);
                        _images.Remove(pending);
                        return pending;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Fills in slugs for pending paths, walking a copy of the set so Get may add and remove
        /// meanwhile; entries stay in the set until Get moves them to the cache.
        /// </summary>
        public async Task Rebuild()
        {
            foreach(var image in _images.ToList())
            {
                if(string.IsNullOrEmpty(image.Slug))
                {
                    // An image that cannot be read is logged and stays pending; the rest go on.
                    try
                    {
                        var built = await AddOrUpdate(image.Path);
                        if (built != null)
                        {
                            // Copies into the queued object itself, so the instance that Get later
                            // finds carries the slug; Title stays as queued.
                            image.Slug = built.Slug;
                            image.ImgSrcSet = built.ImgSrcSet;
                            image.BackgroundSet = built.BackgroundSet;
                            image.PictureTag = built.PictureTag;
                        }
                    }
                    catch (MagickException e)
                    {
                        _logger?.LogError($"Can't build image {image.Path}: {e.Message}");
                    }
                }
                // Runs for every entry, so failed and already built entries are logged too; failed
                // ones show an empty folder.
                _logger?.LogWarning($"Update image: {image.Path} to folder {image.Slug}");
            }
            await Task.FromResult(true);
        }

        /// <summary>
        /// Call this before serving requests so earlier builds are cached; it does nothing without
        /// a cache. Folders that lack source.txt are skipped and kept.
        /// </summary>
        public void Setup()
        {
            if(_cache != null)
            {
                foreach (var d in Directory.EnumerateDirectories(StoragePath))
                {
                    _logger?.LogWarning($"Setup scan dir: {d}");
                    var fileInfo = new FileInfo(Path.Combine(d, "source.txt"));
                    if (fileInfo.Exists)
                    {
                        var path = File.ReadAllText(fileInfo.FullName);
                        _logger?.LogWarning($"Setup source file: {path}");
                        var origFile = new FileInfo(_host.WebRootPath + path.Replace('/', Path.DirectorySeparatorChar));
                        if (origFile.Exists)
                        {
                            _logger?.LogWarning($"Setup original file exists: {origFile.FullName}");
                            // The folder name is the slug.
                            var slug = d.Split(Path.DirectorySeparatorChar).Last();
                            _logger?.LogWarning($"Setup slug: {slug}");
                            var image = new SiteImage
                            {
                                Path = path,
                                Slug = slug,
                                ImgSrcSet = BuildSet(slug, "srcset"),
                                BackgroundSet = BuildSet(slug, "backgroundset"),
                                PictureTag = BuildSet(slug, "picture")
                            };
                            _logger?.LogWarning($"Setup add to cache: {path}");
                            _cache.Set($"{Prefix}{path}", image);
                        }
                        else
                        {
                            _logger?.LogWarning($"Setup source does not exists: {path}");
                            // The source is gone, so the folder and its sized copies are deleted.
                            Directory.Delete(d, true);
                        }
                    }
                }
            }
        }
    }

    public class SiteImagesConfiguration
    {
        /// <summary>
        /// Relative folder under the web root, also used as the URL prefix of the generated files.
        /// </summary>
        public string Storage { get; set; }
        public string Extension { get; set; }
        public string Placeholder { get; set; }
    }

    public class ImagesBuilderService : BackgroundProcess
    {
        private readonly IImages _images;
        public ImagesBuilderService(IImages images)
        {
            _images = images;
        }
        /// <summary>
        /// Each call runs one Rebuild pass over the pending paths.
        /// </summary>
        public override async void Execute()
        {

            await _images.Rebuild();
        }
    }

    public class Folder {
        public string Path { get; set; }
        public int ImageCount { get; set; }
    }
}
