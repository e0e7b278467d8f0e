/*
 * Pairs a language identifier with a string value as plain data.
 */
namespace IxlaVo.AspNetCore.Models {
    public class LocalizedValue {
        public string Lang  { get ; set ; }
        public string Value { get ; set ; }
    }
}
