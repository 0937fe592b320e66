/*
 * Group types that BaseWidget.HasGroup accepts: SPREAD is 0 and LIST is 1.
 */
namespace SoldeVo.Enums
{
    public enum WidgetGroupTypes
    {
        SPREAD, LIST
    }
}
