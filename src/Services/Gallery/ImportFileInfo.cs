/*
 * Pairs a file name with a free-text status string.
 */
namespace IxlaVo.AspNetCore.Services.Gallery
{
    public class ImportFileInfo
    {
        public string FileName { get; set; }
        public string Status { get; set; }
    }
}
