using SoldeVo;
using MivaZo.ComponentViewModels.Widgets;

namespace MivaZo.Helpers
{
    public static class GroupWidgetFactory
    {
        /// <summary>
        /// Type 0 builds a spread group, type 1 a list group; any other value yields null, so
        /// callers must check.
        /// </summary>
        public static GroupWidgetViewModel CreateGroup(int groupType, int groupNumber)
        {
            switch (groupType)
            {
                case 0:
                    return new SpreadGroupViewModel(groupNumber);
                case 1:
                    return new ListGroupViewModel(groupNumber);
                default:
                    return null;
            }

        }
    }
}
