/*
 * Widget with an integer source rectangle, unlike the double screen values in BaseWidget.
 */
namespace SoldeVo
{
    public class ImageWidget : BaseWidget
    {
        public int sourceX { get; set; }
        public int sourceY { get; set; }
        public int sourceWidth { get; set; }
        public int sourceHeight { get; set; }
    }
}
