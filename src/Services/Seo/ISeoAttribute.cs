using AspNetSeo;
using System.Collections.Generic;

namespace IxlaVo.AspNetCore.Services.Seo
{
    /// <summary>
    /// Provides information about a seo attribute
    /// </summary>
    public interface ISeoAttribute
    {
        /// <summary>
        /// The name of the attribute
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Default values for this attribute
        /// </summary>
        IEnumerable<string> AllowedValues { get; }

        /// <summary>
        /// Writes the given value for this attribute through the helper.
        /// </summary>
        void Apply(ISeoHelper helper, string value);
    }
}
