using System.Collections.Generic;

namespace MivaZo.ComponentViewModels.Widgets
{
    /// <summary>
    /// Base type for List and Scroll groups, as they are functionally very similar
    /// </summary>
    public abstract class GroupWidgetViewModel
    {
        public GroupWidgetViewModel(int groupId)
        {
            this.GroupId = groupId;
            // The low 4 bits hold the type and the rest the number: 88 is 0x58, so number 5, type
            // 8.
            this.GroupNumber = groupId >> 4;
            this.GroupType = groupId & 15;
        }

        /// <summary>
        /// Adds a widget to the group
        /// </summary>
        public void AddWidget(WidgetViewModel widget)
        {
            widgetList.Add(widget);
        }

        /// <summary>
        /// Updates the widgets' position based on their GroupWidgetNumber
        /// </summary>
        public abstract void RepositionWidgets();

        /// <summary>
        /// Getter for the group's Id
        /// </summary>
        public int GroupId { get; private set; }

        /// <summary>
        /// The group's number i.e. group 88 would have GroupNumber 5
        /// </summary>
        public int GroupNumber { get; private set; }

        /// <summary>
        /// The group's type.  88 would have Type 8 (Scroll)
        /// </summary>
        public int GroupType { get; private set; }

        /// <summary>
        /// The list of widgets in the group
        /// </summary>
        protected List<WidgetViewModel> widgetList = new List<WidgetViewModel>();
    }
}
