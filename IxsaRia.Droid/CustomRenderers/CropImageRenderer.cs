/*
 * Renders a crop-enabled image on Android by switching the native ImageView to matrix scaling when
 * the element is set, then rebuilding the image matrix on each layout. BuildMatrix scales the
 * picture to fill the view's height or width, depending on direction, and chooses which edge of
 * the image stays in view, so the rest is cut off.
 */
using Android.Content;
using Android.Graphics;
using Android.Widget;
using IxsaRia.CustomRenderers;
using IxsaRia.Droid.CustomRenderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(CropImage), typeof(CropImageRenderer))]

namespace IxsaRia.Droid.CustomRenderers
{
    /// <summary>
    /// Custom renderer for the crop image view, which takes a full resolution image and crops it proportionally based on the view dimensions.
    /// </summary>
    public class CropImageRenderer : ImageRenderer
    {
        #region Methods

        /// <summary>
        /// Overriding the onelementchanged method to allow for the crop functionality.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            base.OnElementChanged(e);
            var element = Element as CropImage;
            if (Control != null && element != null && element.Crop)
            {
                // Android applies ImageMatrix only under ScaleType.Matrix, so without this the
                // matrix set in OnLayout would have no effect.
                Control.SetScaleType(ImageView.ScaleType.Matrix);
            }
        }

        /// <summary>
        /// Overriding the onlayout method to allow for the crop functionality.
        /// </summary>
        /// <param name="changed"></param>
        /// <param name="l"></param>
        /// <param name="t"></param>
        /// <param name="r"></param>
        /// <param name="b"></param>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            var element = Element as CropImage;
            if (element != null && element.Crop)
            {
                // Rebuilt after every layout because the matrix depends on the measured size,
                // which is settled once base.OnLayout has run.
                Control.ImageMatrix = BuildMatrix(Control, element.Direction);
            }
        }

        private Android.Graphics.Matrix BuildMatrix(ImageView image, int direction)
        {
            int width = image.MeasuredWidth - image.PaddingLeft - image.PaddingRight;
            int height = image.MeasuredHeight - image.PaddingTop - image.PaddingBottom;

            // A missing drawable, or one reporting -1 for an unknown size, falls back to 1 pixel
            // so the scale below keeps a positive divisor.
            float intrinsicWidth = 1.0f;
            float intrinsicHeight = 1.0f;
            if (image.Drawable != null)
            {
                intrinsicWidth = image.Drawable.IntrinsicWidth != -1 ? image.Drawable.IntrinsicWidth : intrinsicWidth;
                intrinsicHeight = image.Drawable.IntrinsicHeight != -1 ? image.Drawable.IntrinsicHeight : intrinsicHeight;
            }

            float scale;
            // Directions 0 and 2 fit the image height to the view; any other value fits the width.
            if (direction == 2 || direction == 0)
            { 
                scale = height / intrinsicHeight;
            }
            else
            {
                scale = width / intrinsicWidth;
            }
            // The view size expressed in image pixels, which is the window of the image that stays
            // visible.
            float cropVirtualWidth = width / scale;
            float cropVirtualHeight = height / scale;

            float fx = 0f;
            float fy = 0f;
            // Direction 1 keeps the bottom edge and direction 2 keeps the right edge; other values
            // keep the top-left corner.
            if (direction == 1)
            {
                fy = 1.0f;
            }
            else if (direction == 2)
            {
                fx = 1.0f;
            }

            // Example: a 100x200 view over a 400x400 image with direction 2 gives scale 0.5, a
            // 200x400 window and dx 200, so the right half shows.
            float dx = fx * (intrinsicWidth - cropVirtualWidth);
            float dy = fy * (intrinsicHeight - cropVirtualHeight);

            RectF crop = new RectF(dx, dy, dx + cropVirtualWidth, dy + cropVirtualHeight);
            RectF view = new RectF(0, 0, width, height);

            Android.Graphics.Matrix m = image.ImageMatrix;
            // Fill stretches the window onto the whole view, and both rectangles share one ratio
            // because the same scale produced them.
            m.SetRectToRect(crop, view, Android.Graphics.Matrix.ScaleToFit.Fill);

            return m;
        }
        #endregion
    }
}
