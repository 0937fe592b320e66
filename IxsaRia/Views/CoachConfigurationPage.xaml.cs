namespace IxsaRia.Views
{
    using Xamarin.Forms;

    /// <summary>
    /// The page that is used to configure the coach.
    /// </summary>
    public partial class CoachConfigurationPage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CoachConfigurationPage"/> class.
        /// </summary>
        public CoachConfigurationPage()
        {
            // Loads the XAML, whose AutowireViewModel setting supplies the view model the bindings
            // read.
            this.InitializeComponent();
        }
    }
}
