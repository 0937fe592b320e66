/*
 * Button-like widget with an integer backgroundOpacity; BackgroundOpacityMax is a static field set
 * to 255.
 */
namespace SoldeVo
{
    public class OverlayWidget : ButtonLikeWidget
    {
        public int backgroundOpacity { get; set; }
        public static double BackgroundOpacityMax = 255;
    }
}
