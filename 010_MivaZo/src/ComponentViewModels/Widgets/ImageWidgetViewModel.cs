using SoldeVo;

namespace MivaZo.ComponentViewModels.Widgets
{
    /// <summary>
    /// Image Widget object
    /// </summary>
    public class ImageWidgetViewModel : WidgetViewModel
    {
        /// <summary>
        /// Create an ImageWidget
        /// </summary>
        public ImageWidgetViewModel(BaseWidget widget) : base(widget)
        {
        }

        /// <summary>
        /// Getter for the Widgets Image element
        /// </summary>
        public ImageViewModel Image { get; private set; }
    }
}
