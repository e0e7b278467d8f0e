/*
 * Defines an attribute that tags a class with a single slug string, exposed through the public
 * Slug field.
 */
using System;

namespace IxlaVo.AspNetCore.Attributes
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ContentTypeSlug : Attribute
    {
        public string Slug;

        public ContentTypeSlug (string slug)
        {
            Slug = slug;
        }
    }
}
