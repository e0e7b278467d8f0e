using System.Threading.Tasks;

namespace IxlaVo.AspNetCore.Services.Images
{
    /// <summary>
    /// Site images looked up by path.
    /// </summary>
    public interface IImages
    {
        /// <summary>
        /// Call in Startup.ConfigureServices to use SiteImages
        /// </summary>
        void Setup();

        /// <summary>
        /// The title defaults to an empty string when not supplied.
        /// </summary>
        Task<SiteImage> AddOrUpdate(string path, string title = "");

        Task Remove(string path);

        /// <summary>
        /// Will load from aspnetimg if necessary. If not present, returns null.
        /// </summary>
        SiteImage Get(string path);

        /// <summary>
        /// Asynchronous, like AddOrUpdate and Remove; Get is the only synchronous lookup.
        /// </summary>
        Task Rebuild();
    }
}
