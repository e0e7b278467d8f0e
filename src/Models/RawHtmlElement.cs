/*
 * Plain data holder for an HTML fragment with slug and placement.
 */
namespace IxlaVo.AspNetCore.Models {
    public class RawHtmlElement {
        public string Slug  { get; set; }
        public int    Place { get; set; }
        public string Html  { get; set; }
    }
}
