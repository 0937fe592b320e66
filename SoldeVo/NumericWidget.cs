/*
 * Adds only a decimal position to the NonImageWidget fields.
 */
namespace SoldeVo
{
    public class NumericWidget : NonImageWidget
    {
        public int decimalPosition { get; set; }
    }
}
