/*
 * Extends the gesture-enabled image with two one-way bindable properties, Crop and Direction,
 * stored in Xamarin.Forms' bindable property system so bindings and styles can set them.
 */
using MR.Gestures;
using Xamarin.Forms;

namespace IxsaRia.CustomRenderers
{
    public class CropImage : MR.Gestures.Image
    {
        /// <summary>
        /// Defaults to false, so the image is not cropped unless Crop is set.
        /// </summary>
        public static readonly BindableProperty CropProperty =
            BindableProperty.Create("Crop", typeof(bool), typeof(CropImage), default(bool), BindingMode.OneWay);

        public bool Crop
        {
            // The unboxing cast holds because CropProperty is registered with type bool.
            get => (bool)GetValue(CropProperty);

            set => SetValue(CropProperty, value);
        }

        /// <summary>
        /// Defaults to 0; no range check is applied, so any int is stored as given.
        /// </summary>
        public static readonly BindableProperty DirectionProperty =
            BindableProperty.Create(nameof(Direction), typeof(int), typeof(CropImage), default(int), BindingMode.OneWay);

        public int Direction
        {
            get => (int)GetValue(DirectionProperty);

            set => SetValue(DirectionProperty, value);
        }
    }
}
