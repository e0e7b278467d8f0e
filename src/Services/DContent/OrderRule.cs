/*
 * One ORDER BY entry made of a field, its element type, a direction and a display title.
 */
using IxlaVo.AspNetCore.Services.DContent.Elements;
using IxlaVo.AspNetCore.Services.DContent.Rules;

namespace IxlaVo.AspNetCore.Services.DContent
{
    /// <summary>
    /// Ordering applied on a content field
    /// </summary>
    public class OrderRule
    {
        public string FieldTitle { get; set; }
        public string Field { get; set; }
        public string ElementType { get; set; }
        public OrderType Direction { get; set; }

        /// <summary>
        /// Rendering is left wholly to the element; Direction is appended by Filter.OrderSQL2, not
        /// here.
        /// </summary>
        public string ToOrderSQL(string fieldname, BaseElement element)
        {
            return element.OrderValue(fieldname);
        }
    }
}
