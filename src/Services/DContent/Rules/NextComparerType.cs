using System;
using System.Runtime.Serialization;

namespace IxlaVo.AspNetCore.Services.DContent.Rules
{
    /// <summary>
    /// Says how the next condition joins the ones before it.
    /// </summary>
    [Serializable]
    public enum NextComparerType
    {
        [EnumMember] AND,
        [EnumMember] OR,
        /// <summary>
        /// condition 1 And NOT (condition 2 and condition 3 ...)
        /// </summary>
        [EnumMember] AND_NOT,
        /// <summary>
        /// condition 1 Or NOT (condition 2 and condition 3 ...)
        /// </summary>
        [EnumMember] OR_NOT
    }
}
