/*
 * Maps a numeric group type to a spread or list group view model with the given id; any other type
 * returns null, which callers must handle.
 */
using SoldeVo;
using SoldeVo.Enums;
using MivaZo.ComponentViewModels.Widgets;

namespace MivaZo.Helpers
{
    public static class GroupWidgetFactory
    {
        public static GroupWidgetViewModel CreateGroup(int groupType, int groupId)
        {
            switch (groupType)
            {
                case (int)WidgetGroupTypes.SPREAD:
                    return new SpreadGroupViewModel(groupId);
                case (int)WidgetGroupTypes.LIST:
                    return new ListGroupViewModel(groupId);
                default:
                    return null;
            }

        }
    }
}
