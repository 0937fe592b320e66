using System.Collections.ObjectModel;

namespace MivaZo.ComponentViewModels
{
    /// <summary>
    /// A class for a group of Devices
    /// </summary>
    public class GroupedDeviceViewModel<T> : ObservableCollection<T>
    {
        #region Constructor
        public GroupedDeviceViewModel(string name)
        {
            this.Name = name;
        }

		#endregion
		#region Properties
        /// <summary>
        /// The name of the group.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }
		#endregion
    }
}
