namespace IxlaVo.AspNetCore.Services.Seo
{
    /// <summary>
    /// A seo value stored for a page url.
    /// </summary>
    public class SeoAttribute
    {
    }
}
