using System;
using System.Runtime.Serialization;

namespace IxlaVo.AspNetCore.Services.DContent.Rules
{
    /// <summary>
    /// Operators a content query can apply to a field. The first six compare the field with a
    /// value; the rest test text or nullness, matching the summaries below.
    /// </summary>
    [Serializable]
    public enum FilterType
    {
        /// <summary>
        /// [EnumMember] keeps each value's name in data contract serialization, so renaming a
        /// member changes stored or sent filters.
        /// </summary>
        [EnumMember] IS_EQUAL_TO,
        [EnumMember] IS_NOT_EQUAL_TO,
        [EnumMember] IS_LESS_THAN,
        [EnumMember] IS_LESS_THAN_OR_EQUAL_TO,
        [EnumMember] IS_GREATER_THAN,
        [EnumMember] IS_GREATER_THAN_OR_EQUAL_TO,
        /// <summary>
        /// String.Contains()
        /// </summary>
        [EnumMember] CONTAINS,
        /// <summary>
        /// ! String.Contains()
        /// </summary>
        [EnumMember] DOES_NOT_CONTAIN,
        /// <summary>
        /// String.StartsWith()
        /// </summary>
        [EnumMember] BEGIN_WITH,
        /// <summary>
        /// String.EndsWith()
        /// </summary>
        [EnumMember] END_WITH,
        /// <summary>
        /// null
        /// </summary>
        [EnumMember] IS_NULL,
        /// <summary>
        /// not null
        /// </summary>
        [EnumMember] IS_NOT_NULL,
        /// <summary>
        /// IsNullOrEmpty
        /// </summary>
        [EnumMember] IS_EMPTY,
        /// <summary>
        /// !IsNullOrEmpty
        /// </summary>
        [EnumMember] IS_NOT_EMPTY
    }
}
