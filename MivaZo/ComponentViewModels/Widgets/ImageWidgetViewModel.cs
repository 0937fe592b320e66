using System.Linq;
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
            Image = new ImageViewModel(widget.Images.FirstOrDefault(ci => ci.Image != null)?.Image, this);
            Images.Add(Image);
        }

        /// <summary>
        /// Getter for the Widgets Image element
        /// </summary>
        public ImageViewModel Image { get; private set; }
    }
}
