/*
 * Abstract base that adds index, offset, bit mask, compare value and hysteresis integers for
 * numeric and functional widgets.
 */
namespace SoldeVo
{
    public abstract class NonImageWidget : BaseWidget
    {
        public int idMapIndex { get; set; }
        public int requestOffset { get; set; }
        public int bitMask { get; set; }
        public int valueCompare { get; set; }
        public int hysteresis { get; set; }
    }
}
