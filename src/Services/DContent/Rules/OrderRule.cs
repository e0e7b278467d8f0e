/*
 * Holds one sort field and its direction for Filter's ordering SQL.
 */
namespace IxlaVo.AspNetCore.Services.DContent.Rules
{
    public class OrderRule
    {
        public string Field { get; set; }
        public OrderType Direction { get; set; }
    }
}
