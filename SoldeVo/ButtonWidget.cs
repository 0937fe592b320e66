/*
 * A plain button, with all its data and sync behavior from ButtonLikeWidget.
 */
namespace SoldeVo
{
    public class ButtonWidget: ButtonLikeWidget
    {
    }
}
