// Stand-in for the shortid package, which NuGet does not serve here: ShortId.Generate makes a
// random id of the asked length from letters, with digits and special characters when asked.
using System;
using System.Linq;
using System.Security.Cryptography;
using shortid.Configuration;

namespace shortid.Configuration
{
    public class GenerationOptions
    {
        public int Length { get; set; } = 8;
        public bool UseNumbers { get; set; }
        public bool UseSpecialCharacters { get; set; }
    }
}

namespace shortid
{
    public static class ShortId
    {
        private const string Letters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string Numbers = "0123456789";
        private const string Specials = "-_";

        public static string Generate(GenerationOptions options)
        {
            var chars = Letters + (options.UseNumbers ? Numbers : "") + (options.UseSpecialCharacters ? Specials : "");
            return new string(Enumerable.Range(0, options.Length).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
        }
    }
}
