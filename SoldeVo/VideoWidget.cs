/*
 * Video widget with no fields beyond those in BaseWidget.
 */
namespace SoldeVo
{
    public class VideoWidget : BaseWidget
    {
    }
}
