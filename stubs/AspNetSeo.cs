// Stand-in for the AspNetSeo package, which NuGet does not serve here: only the ISeoHelper type
// that ISeoAttribute names; nothing in the program calls it.
namespace AspNetSeo
{
    public interface ISeoHelper
    {
    }
}
