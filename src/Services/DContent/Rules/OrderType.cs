/*
 * Sort direction, ascending or descending, exposed as data contract enum members.
 */
using System;
using System.Runtime.Serialization;

namespace IxlaVo.AspNetCore.Services.DContent.Rules
{
    [Serializable]
    public enum OrderType
    {
        [EnumMember] ASC,
        [EnumMember] DESC
    }
}
