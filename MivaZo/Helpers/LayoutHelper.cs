using SoldeVo;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Reflection;
using Image = SoldeVo.Image;

namespace MivaZo.Helpers
{
    /// <summary>
    /// The helper used to handle scaling of pages
    /// </summary>
    public static class LayoutHelper
    {
        #region Properties
        /// <summary>
        /// Gets or sets the width of the page.
        /// </summary>
        /// <value>
        /// The width of the page.
        /// </value>
        public static double PageWidth { get; set; }
        /// <summary>
        /// Gets or sets the height of the page.
        /// </summary>
        /// <value>
        /// The height of the page.
        /// </value>
        public static double PageHeight { get; set; }
        /// <summary>
        /// Gets or sets the scale factor.
        /// </summary>
        /// <value>
        /// The scale factor.
        /// </value>
        public static double ScaleFactor { get; set; }
        /// <summary>
        /// Gets or sets the x offset.
        /// </summary>
        /// <value>
        /// The x offset.
        /// </value>
        public static double XOffset { get; set; }
        #endregion
        #region Public Methods
        /// <summary>
        /// Determines the scale to use based on the background image.
        /// </summary>
        /// <param name="backgroundImage">The background image.</param>
        public static void DetermineScale(Image backgroundImage)
        {
            // Fits the background inside the page. For example, page 400x800 with image 200x200
            // gives factors 2 and 4, so the scale is 2.
            double widthScaleFactor = PageWidth / backgroundImage.Width;
            double heightScaleFactor = PageHeight / backgroundImage.Height;
            if(widthScaleFactor < heightScaleFactor)
            {
                ScaleFactor = widthScaleFactor;
                XOffset = 0;
            }
            else
            {
                // When height limits the scale, the narrower image is centred: page 800x400, image
                // 200x200 scales by 2 and XOffset = (800 - 400) / 2 = 200.
                ScaleFactor = heightScaleFactor;
                XOffset = (PageWidth - (backgroundImage.Width * ScaleFactor)) / 2;
            }
        }

        /// <summary>
        /// Scales the widget.
        /// </summary>
        /// <param name="backgroundBounds">The background bounds.</param>
        /// <param name="widget">The widget.</param>
        /// <returns></returns>
        public static async Task<BaseWidget> ScaleWidget(Rectangle backgroundBounds, BaseWidget widget)
        {
            // The unscaled size is kept because the location transform flips Y using the original
            // height.
            double oldWidth = widget.screenWidth;
            double oldHeight = widget.screenHeight;
            widget.screenWidth *= ScaleFactor;
            widget.screenHeight *= ScaleFactor;
            if (widget is FunctionalWidget)
            {
                FunctionalWidget functional = widget as FunctionalWidget;
                Rectangle bounds = ScaleBounds(backgroundBounds, new Rectangle(functional.touchX, functional.touchY, functional.touchWidth, functional.touchHeight));
                functional.touchX = bounds.X;
                functional.touchY = bounds.Y;
                functional.touchWidth = bounds.Width;
                functional.touchHeight = bounds.Height;
            }
            // Every Image-typed property of ComponentImage is scaled by reflection, so new image
            // properties are covered without further changes here.
            var propertyInfos = typeof(ComponentImage).GetRuntimeProperties();
            foreach (ComponentImage componentImage in widget.Images)
            {
                foreach (var propertyInfo in propertyInfos)
                {
                    Image image = propertyInfo.GetValue(componentImage) as Image;
                    if (image != null)
                    {
                        // Images are placed at the widget location, which is still unscaled at
                        // this point; the location must be updated only after this loop.
                        Rectangle bounds = ScaleBounds(backgroundBounds, new Rectangle(widget.locationX, widget.locationY, image.Width, image.Height));
                        image.X = bounds.X;
                        image.Y = bounds.Y;
                        image.Width = bounds.Width;
                        image.Height = bounds.Height;
                    }
                }
            }
            Rectangle locationBounds = ScaleBounds(backgroundBounds, new Rectangle(widget.locationX, widget.locationY, oldWidth, oldHeight));
            widget.locationX = locationBounds.X;
            widget.locationY = locationBounds.Y;
            return widget;
        }

        /// <summary>
        /// Scales the background image.
        /// </summary>
        /// <param name="image">The image.</param>
        public static void ScaleBackgroundImage(Image image)
        {
            // The background uses plain scaling with no Y flip and no XOffset, unlike widgets.
            image.Y *= ScaleFactor;
            image.X *= ScaleFactor;
            image.Height *= ScaleFactor;
            image.Width *= ScaleFactor;
        }
        #endregion


        #region Private Methods
        /// <summary>
        /// Transforms the y.
        /// </summary>
        /// <param name="bounds">The bounds.</param>
        /// <param name="backgroundBounds">The background bounds.</param>
        /// <returns></returns>
        private static double TransformY(Rectangle bounds, Rectangle backgroundBounds)
        {
            // Converts a bottom-up Y of the lower edge into a top-down Y of the upper edge:
            // background height 100, Y 10, height 20 gives 100 - 30 = 70.
            bounds.Y += bounds.Height;
            bounds.Y = backgroundBounds.Height - bounds.Y;
            return bounds.Y;
        }

        /// <summary>
        /// Scales the bounds.
        /// </summary>
        /// <param name="backgroundBounds">The background bounds.</param>
        /// <param name="bounds">The bounds.</param>
        /// <returns></returns>
        private static Rectangle ScaleBounds(Rectangle backgroundBounds, Rectangle bounds)
        {
            // Flips first in unscaled units, then scales; the offset is added after scaling
            // because it is in page units.
            bounds.Y = TransformY(bounds, backgroundBounds);
            bounds.Y *= ScaleFactor;
            bounds.X *= ScaleFactor;
            bounds.X += XOffset;
            bounds.Width *= ScaleFactor;
            bounds.Height *= ScaleFactor;
            return bounds;
        }
        #endregion
    }
}
