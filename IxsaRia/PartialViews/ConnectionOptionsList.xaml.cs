using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace IxsaRia.PartialViews
{
    /// <summary>
    /// ConnectionOptionsList
    /// </summary>
    public partial class ConnectionOptionsList : ContentView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="T:IxsaRia.PartialViews.ConnectionOptionsList"/> class.
        /// </summary>
        public ConnectionOptionsList()
        {
            // Builds the XAML tree; Items and each entry's SelectCommand bind against whatever
            // BindingContext this view gets.
            InitializeComponent();
        }
    }
}
