/*
 * Plain settings holders: a gallery's folder, extension list and remote-storage switch, and a
 * Seafile server's address, credentials and target library.
 */
namespace IxlaVo.AspNetCore.Configurations
{
    public class Gallery
    {
        public string Path { get; set; }
        public string Extensions { get; set; }
        public bool UseSeafile { get; set; }
    }

    public class Seafile
    {
        public string Url { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string Library { get; set; }

    }
}
