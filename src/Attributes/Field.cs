using System;

namespace IxlaVo.AspNetCore.Attributes
{
    /// <summary>
    /// Marks a property stored as an element; the lower-cased Type names the element.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class Field : Attribute
    {
        public string Slug;
        public FieldType Type;

        public Field(string slug, FieldType type)
        {
            Slug = slug;
            Type = type;
        }
    }

    public enum FieldType
    {
        String,
        Integer,
        Decimal,
        Boolean,
        Date,
        DateTime,
        Html,
        Image,
        Code,
        Category
    }
}
